/*
 * Builds a camera rig under this object: a "Camera Root" child that holds a clone of the avatar
 * manager's scene camera, tagged MainCamera. Awake calls Reset, so the rig exists as soon as the
 * component does. Reset tears down any earlier root before rebuilding it. DetachCamera and
 * AttachCamera move the world camera out of and back into WorldCameraRoot, and
 * IsCameraRootAttached reports which of the two holds.
 */
using Common.Game;
using GameClient.Managers.Game;
using UnityEngine;

namespace GameClient.Player
{
  public class FirstPersonCamera : MonoBehaviour
  {
    public GameObject CameraRootObject
    {
      get;
      private set;
    }

    public Transform CameraRootTransform
    {
      get;
      private set;
    }

    public GameObject WorldCameraObject
    {
      get;
      private set;
    }

    /// <summary>
    /// The setter is protected so that a subclass can point this at a deeper node. Attach, detach
    /// and the attached check all go through it.
    /// </summary>
    public Transform WorldCameraRoot
    {
      get;
      protected set;
    }

    public Camera WorldCamera
    {
      get;
      private set;
    }

    public float avatarHeight = 1.57f;

    public void DetachCamera()
    {
      if (!IsCameraRootAttached())
        return;
      // With worldPositionStays false the camera's local pose becomes its world pose, so it does
      // not keep its on-screen place.
      WorldCamera.transform.SetParent(null, false);
    }

    public void AttachCamera()
    {
      if (IsCameraRootAttached())
        return;
      WorldCamera.transform.SetParent(WorldCameraRoot, false);
      WorldCamera.transform.localPosition = Vector3.zero;
      // Reattaching snaps the camera to the root's origin with no rotation.
      WorldCamera.transform.localRotation = Quaternion.identity;
    }

    public bool IsCameraRootAttached()
    {
      return WorldCamera.transform.parent == WorldCameraRoot;
    }

    protected virtual void Awake()
    {
      this.Reset();
    }

    protected virtual void OnDestroy()
    {
      Object.Destroy(this.CameraRootObject);
    }

    public virtual void Reset()
    {
      // Destroys the previous root first, so calling Reset again replaces the rig instead of
      // adding a second one.
      this.OnDestroy();
      this.CameraRootObject = new GameObject("Camera Root");
      this.CameraRootTransform = this.CameraRootObject.transform;
      this.CameraRootTransform.parent = this.transform;
      this.CameraRootTransform.localPosition = Vector3.zero;
      this.CameraRootTransform.localRotation = Quaternion.identity;
      this.WorldCameraRoot = this.CameraRootObject.transform;
      AvatarManager avatarManager = GameMatch.instance.GetAvatarManager();
      this.WorldCameraObject = Object.Instantiate<GameObject>(avatarManager.cameraInScene.gameObject);
      this.WorldCameraObject.SetActive(true);
      this.WorldCameraObject.name = "World Camera";
      this.WorldCameraObject.tag = "MainCamera";
      this.WorldCameraObject.transform.parent = this.CameraRootTransform;
      this.WorldCameraObject.transform.localPosition = Vector3.zero;
      this.WorldCameraObject.transform.localRotation = Quaternion.identity;
      this.WorldCamera = this.WorldCameraObject.GetComponent<Camera>();
      // Nothing farther than 128 units is drawn.
      this.WorldCamera.farClipPlane = 128f;
      // 256 is 1<<8, so this adds layer 8 to the layers the cloned camera already renders.
      this.WorldCamera.cullingMask |= 256;
    }

    protected virtual void Update()
    {
    }
  }
}
