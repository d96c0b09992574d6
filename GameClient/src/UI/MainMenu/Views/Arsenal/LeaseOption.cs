/*
 * One lease offer row that shows a LeaseRecipe's duration and cost, built from a prefab loaded by
 * the virtual DownloadPrefab.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class LeaseOption : HierarchicalObject
    {
        protected Transform prefab;

        protected Text durationLabel;
        protected Text costLabel;

        protected LeaseRecipe currentRecipe;

        /// <summary>
        /// DownloadPrefab is virtual and called here, so LeaseOptionButton can substitute its own
        /// prefab before its constructor body runs.
        /// </summary>
        public LeaseOption()
        {
            DownloadPrefab();
        }

        /// <summary>
        /// May be called before Instantiate. ApplyRecipe then does nothing, and Instantiate applies
        /// the stored recipe later.
        /// </summary>
        public virtual void SetRecipe(LeaseRecipe recipe)
        {
            currentRecipe = recipe;
            ApplyRecipe();
        }

        public void Instantiate()
        {
            transform = MonoBehaviour.Instantiate(prefab);
            BindGameObjects(transform);
            ApplyRecipe();
        }

        public void Destroy()
        {
            MonoBehaviour.Destroy(transform.gameObject);
        }

        /// <summary>
        /// Skips until the view exists and the recipe has a nonzero PriceId. The duration text gets
        /// a " -" suffix so it reads as a lead-in to the cost label.
        /// </summary>
        protected virtual void ApplyRecipe()
        {
            if (transform == null || currentRecipe.PriceId == 0)
            {
                return;
            }

            durationLabel.text = MainMenuApplication.Instance.View.TimeSpanToString(currentRecipe.Duration) + " -";
            costLabel.text = currentRecipe.CurrencyAmount.ToString();
        }
        
        protected virtual void BindGameObjects(Transform rootTransform)
        {
            durationLabel = rootTransform.FindChildComponent<Text>("Duration*");
            costLabel = rootTransform.FindChildComponent<Text>("Cost*");
        }
        
        protected virtual void DownloadPrefab()
        {
            prefab = UnityEngine.Resources.Load<Transform>("Prefabs/UI/MainMenu/LeaseOption");
        }
    }
}
