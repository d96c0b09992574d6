using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// GUI рисовалки, которые почему-то выпилили из GUI
    /// </summary>
    public class GUIHelper
    {
        /// <summary>
        /// Blank 1x1 texture used by built in draw line method.Texture2D.whiteTexture
        /// </summary>
        private static readonly Texture2D Tex = new Texture2D(1, 1);

        /// <summary>
        /// Draws a rotated 1x1 texture stretched to the line length.
        /// </summary>
        public static void DrawLine(Vector2 start, Vector2 end, int width, Color color)
        {
            var d = end - start;
            
            // Расчёт угла поворота линии, в градусах
            var angle = d.x == 0 && d.y == 0 ? 0 : Mathf.Rad2Deg * Mathf.Atan(d.y / d.x);
            
            // Atan gives angles only within ±90°, so a leftward line is turned 180°; with d.x of 0
            // the division gives ±infinity and Atan returns ±90°.
            if (d.x < 0)
                angle += 180;
            
            // Высота линии
            var hWidth = (int) Mathf.Ceil(width / 2f);
            
            // One shared texture is recoloured on every call.
            Tex.SetPixel(0, 0, color);
            Tex.Apply();

            GUIUtility.RotateAroundPivot(angle, start);
            GUI.DrawTexture(new Rect(start.x, start.y - hWidth, d.magnitude, width), Tex);
            
            // Возврат в обратном направлении, на тот же угол
            GUIUtility.RotateAroundPivot(-angle, start);
        }
		
        public static Vector2 ConvertScreenPoint(Vector2 point)
        {
            // Flips the y axis, measured from the bottom on screen and from the top in GUI; for a
            // height of 1080, y 100 becomes 980.
            point.y = Screen.height - point.y;
            return point;
        }
    }

}
