/*
 * A popup that lets its child be resized by dragging with the left mouse button. Pressing the
 * button captures the mouse when ResizeMode allows it, and releasing it ends the capture. While
 * captured, moving the pointer sets the child's width and height to the pointer position and
 * shifts the popup offsets by the change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Interrogator
{
    public class ResizablePopup : Popup
    {
        #region Interrogator.ResizablePopup.ResizeMode (Dependency Property)

        /// <summary>
        /// Defaults to NoResize, so dragging does nothing until ResizeMode is set.
        /// </summary>
        public static readonly DependencyProperty ResizeModeProperty =
            DependencyProperty.Register("ResizeMode", typeof(ResizeMode),
            typeof(ResizablePopup), new PropertyMetadata(ResizeMode.NoResize));

        public ResizeMode ResizeMode
        {
            get
            {
                return (ResizeMode)GetValue(ResizeModeProperty);
            }
            set
            {
                SetValue(ResizeModeProperty, value);
            }
        }

        #endregion //Interrogator.ResizablePopup.ResizeMode (Dependency Property)

        #region Protected Overrides

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Any mode other than NoResize captures, including CanMinimize, but only CanResize and
            // CanResizeWithGrip change the size in OnMouseMove.
            if (ResizeMode != ResizeMode.NoResize)
            {
                this.CaptureMouse();
            }
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (this.IsMouseCaptured)
            {
                this.ReleaseMouseCapture();
            }
            base.OnMouseLeftButtonUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip)
            {
                if (this.IsMouseCaptured)
                {
                    var point = Mouse.GetPosition(this);
                    FrameworkElement element = this.Child as FrameworkElement;
                    // The pointer position is relative to the popup; positions at or left of and
                    // above its origin are ignored.
                    if (point.X > 0 && point.Y > 0)
                    {
                        if (element != null)
                        {
                            if (point.X > this.MinWidth)
                            {
                                // The offset moves by the width change: a 300-wide child with the
                                // pointer at X 250 shrinks to 250, and HorizontalOffset drops by
                                // 50.
                                HorizontalOffset -= element.ActualWidth - point.X;
                                element.Width = point.X;
                            }
                            if (point.Y > MinHeight)
                            {
                                this.VerticalOffset -= element.ActualHeight - point.Y;
                                element.Height = point.Y;
                            }
                        }
                    }
                    this.PlacementRectangle = new System.Windows.Rect((Width - element.ActualWidth), (Height - element.ActualHeight), element.ActualWidth, element.ActualHeight);
                }
            }
            base.OnMouseMove(e);
        }

        #endregion //Protected Overrides
    }
}
