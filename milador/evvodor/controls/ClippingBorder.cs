/*
 * Clips its single child to a rounded rectangle that fits inside the border's corners, recomputing
 * the clip on every render from the child's current size. Replacing the child restores the
 * outgoing child's own local Clip value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace milador.evvodor.controls
{
    public class ClippingBorder : Border
    {
        /// <summary>
        /// Local Clip value of the current child, saved when it was attached so it can be put back
        /// on removal.
        /// </summary>
        object _oldClip;

        RectangleGeometry _clipRect = new RectangleGeometry();        

        protected override void OnRender(DrawingContext dc)
        {            
            OnApplyChildClip();
            base.OnRender(dc);
        }

        public override UIElement Child
        {
            get
            {
                return base.Child;
            }
            set
            {
                if( Child != value )
                {
                    if (Child != null)
                    {
                        Child.SetValue(Border.ClipProperty, _oldClip);
                    }

                    if (value != null)
                    {
                        _oldClip = value.ReadLocalValue(Border.ClipProperty);
                    }
                    else
                    {
                        _oldClip = null;
                    }

                    base.Child = value;
                }
            }
        }

        protected virtual void OnApplyChildClip()
        {
            UIElement child = Child;
            if (child != null)
            {
                // Both radii use only the top-left corner, less half the left border thickness,
                // floored at 0. For CornerRadius 10 and BorderThickness 4 the radius is 8.
                _clipRect.RadiusX = _clipRect.RadiusY = Math.Max(0.0, CornerRadius.TopLeft - BorderThickness.Left * 0.5);
                _clipRect.Rect = new Rect(Child.RenderSize);
                child.Clip = (Geometry)_clipRect; // set the clip on child
            }            
        }
    }
}
