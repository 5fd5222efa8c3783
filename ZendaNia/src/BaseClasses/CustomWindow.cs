/*
 * Base window class that replaces the standard frame with named template parts: a title text, a
 * drag area, minimize, restore and close buttons, and a grid of edge rectangles. Once the template
 * is applied, handlers wired to those parts move the window with DragMove and toggle maximize on a
 * double click. They also start native resizing by sending a system command to the window handle
 * captured when the source initializes. A window-wide preview mouse handler resets the cursor to
 * the arrow whenever the left button is up, and the edge rectangles then set the matching resize
 * cursor. Dragging a maximized window first restores it under the pointer.
 */
namespace ZendaNia.BaseClasses
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Shapes;
    using System.Runtime.InteropServices;
    using Cursors = System.Windows.Input.Cursors;
    using System.Windows.Media;
    using Screen = System.Windows.Forms.Screen;

    public class CustomWindow : Window
    {
        /// <summary>
        /// Captured in OnSourceInitialized; ResizeWindow reads its Handle, so resizing can only
        /// work after the window's source exists.
        /// </summary>
        private HwndSource _hwndSource;
        /// <summary>
        /// Pointer position at the press on the drag area, recorded only while maximized;
        /// MoveRectangle_MouseMove measures against it to wait for a real drag before restoring.
        /// </summary>
        private Point initialMouseClickPoint;

        /// <summary>
        /// ResizeWindow adds these values to the base size command, so they must match the Windows
        /// edge codes (left, right, top, top-left, top-right, bottom, bottom-left, bottom-right)
        /// and must not be renumbered.
        /// </summary>
        enum ResizeDirection
        {
            Left = 1,
            Right = 2,
            Top = 3,
            TopLeft = 4,
            TopRight = 5,
            Bottom = 6,
            BottomLeft = 7,
            BottomRight = 8,
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        static CustomWindow()
        {
            // Points the default style lookup at this type, so a theme style keyed on CustomWindow
            // supplies the template whose named parts OnApplyTemplate looks up.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CustomWindow),
                new FrameworkPropertyMetadata(typeof(CustomWindow)));
        }

        /// <summary>
        /// Protected, so only derived windows are created. The window-level preview handler runs
        /// before the bubbling MouseMove on an edge rectangle, so the rectangle's resize cursor is
        /// set after the reset to the arrow and wins while the pointer hovers an edge.
        /// </summary>
        protected CustomWindow()
        {
            PreviewMouseMove += OnPreviewMouseMove;
        }
        
        public override void OnApplyTemplate()
        {
            // Each part is looked up by name and skipped if it is missing or of another type, so a
            // template may omit any of them. The title is copied once here, and a later change to
            // Title does not reach this text block.
            TextBlock windowTitle = GetTemplateChild("windowTitle") as TextBlock;
            if (windowTitle != null)
            {
                windowTitle.Text = Title;
            }

            Rectangle moveRectangle = GetTemplateChild("moveRectangle") as Rectangle;
            if (moveRectangle != null)
            {
                moveRectangle.PreviewMouseDown += MoveRectangle_PreviewMouseDown;
                moveRectangle.MouseMove += MoveRectangle_MouseMove;
            }

            Button minimizeButton = GetTemplateChild("minimizeButton") as Button;
            if (minimizeButton != null)
            {
                minimizeButton.Click += MinimizeClick;
            }

            Button restoreButton = GetTemplateChild("restoreButton") as Button;
            if (restoreButton != null)
            {
                restoreButton.Click += RestoreClick;
            }

            Button closeButton = GetTemplateChild("closeButton") as Button;
            if (closeButton != null)
            {
                closeButton.Click += CloseClick;
            }

            Grid resizeGrid = GetTemplateChild("resizeGrid") as Grid;
            if (resizeGrid != null)
            {
                // Only Rectangle children are wired. The handlers read each rectangle's Name to
                // pick the direction, so a rectangle with a name outside the eight known ones gets
                // handlers that do nothing.
                foreach (var child in resizeGrid.Children)
                {
                    Shape rectangle = child as Rectangle;
                    if (rectangle != null)
                    {
                        rectangle.PreviewMouseDown += ResizeRectangle_PreviewMouseDown;
                        rectangle.MouseMove += ResizeRectangle_MouseMove;
                    }
                }
            }

            base.OnApplyTemplate();
        }

        protected override void OnInitialized(EventArgs e)
        {
            // The native handle does not exist yet during initialization, so the HwndSource is
            // captured later, when SourceInitialized fires.
            SourceInitialized += OnSourceInitialized;
            base.OnInitialized(e);
        }
        
        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                Cursor = Cursors.Arrow;
            }
        }

        private void MoveRectangle_MouseMove(object sender, MouseEventArgs e)
        {
            // DragMove is called on every move while the left button is down. When maximized, the
            // window is first restored only once the pointer has moved more than 10 units from the
            // press point, so a plain click or a double click does not restore it.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                if (WindowState == WindowState.Maximized)
                {
                    double dpi = GetDpi();

                    Point currentPoint = e.GetPosition(this);

                    var mousexPosition = e.GetPosition(this).X;
                    var mouseyPosition = e.GetPosition(this).Y;

                    if ((initialMouseClickPoint - currentPoint).Length > 10)
                    {
                        // PointToScreen returns device pixels, so the result is divided by the
                        // scale factor to get the units that Left and Top use. If the restored
                        // width exceeds the pointer's X offset, the offset is kept; otherwise the
                        // window is centred on the pointer. Example: with scale 1.5 and screen X
                        // 1500 the position is 1000; an offset of 300 with restored width 800
                        // gives Left 700, while an offset of 1200 gives 1000 - 400 = 600.
                        Point wpfPoint = this.PointToScreen(currentPoint);

                        Left = (RestoreBounds.Width > mousexPosition)
                            ? ((wpfPoint.X / dpi) - mousexPosition)
                            : ((wpfPoint.X / dpi) - (RestoreBounds.Width / 2.0));

                        // Keeps the pointer's vertical offset from the window top, so the drag
                        // area stays under the pointer.
                        Top = (wpfPoint.Y / dpi) - mouseyPosition;

                        WindowState = WindowState.Normal;
                    }
                }

                DragMove();
            }
        }

        /// <summary>
        /// Returns the horizontal device scale factor, not a DPI count. It builds a temporary
        /// HwndSource covering the primary screen's working area, reads M11 of its
        /// TransformToDevice (for example 1.25 at 125% scaling) and then disposes it. If there is
        /// no composition target, the result stays 1. Only the primary screen is measured, and the
        /// value is recomputed on each call.
        /// </summary>
        private static double GetDpi()
        {
            HwndSourceParameters parameters = new HwndSourceParameters("TempWindow");
            Screen primaryScreen = Screen.PrimaryScreen;
            parameters.SetPosition(primaryScreen.WorkingArea.Left, primaryScreen.WorkingArea.Top);
            parameters.SetSize(primaryScreen.WorkingArea.Width, primaryScreen.WorkingArea.Height);

            double dpiX = 1;

            using (HwndSource source = new HwndSource(parameters))
            {
                if (source.CompositionTarget != null)
                {
                    dpiX = source.CompositionTarget.TransformToDevice.M11;
                }
            }

            return dpiX;
        }

        private void MoveRectangle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The press point is stored only when maximized, because only then does MouseMove
            // compare against it.
            if (Mouse.LeftButton == MouseButtonState.Pressed && WindowState == WindowState.Maximized)
            {
                initialMouseClickPoint = e.MouseDevice.GetPosition(this);
            }

            // A double click toggles between maximized and normal; any state other than Normal,
            // Minimized included, goes to Normal.
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Normal
                    ? WindowState.Maximized
                    : WindowState.Normal;
            }
        }

        private void ResizeRectangle_MouseMove(object sender, MouseEventArgs e)
        {
            var rect = sender as Rectangle;
            if (rect != null)
            {
                // Maps the rectangle's name to a resize cursor; an unknown name leaves the cursor
                // as it was.
                switch (rect.Name)
                {
                    case "top":
                    case "bottom":
                        Cursor = Cursors.SizeNS;
                        break;
                    case "left":
                    case "right":
                        Cursor = Cursors.SizeWE;
                        break;
                    case "topLeft":
                    case "bottomRight":
                        Cursor = Cursors.SizeNWSE;
                        break;
                    case "topRight":
                    case "bottomLeft":
                        Cursor = Cursors.SizeNESW;
                        break;
                }
            }
        }

        private void ResizeRectangle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var rect = sender as Rectangle;
            if (rect != null)
            {
                // Sets the cursor and then hands the resize to Windows, which tracks the mouse
                // from there.
                switch (rect.Name)
                {
                    case "top":
                        Cursor = Cursors.SizeNS;
                        ResizeWindow(ResizeDirection.Top);
                        break;
                    case "bottom":
                        Cursor = Cursors.SizeNS;
                        ResizeWindow(ResizeDirection.Bottom);
                        break;
                    case "left":
                        Cursor = Cursors.SizeWE;
                        ResizeWindow(ResizeDirection.Left);
                        break;
                    case "right":
                        Cursor = Cursors.SizeWE;
                        ResizeWindow(ResizeDirection.Right);
                        break;
                    case "topLeft":
                        Cursor = Cursors.SizeNWSE;
                        ResizeWindow(ResizeDirection.TopLeft);
                        break;
                    case "topRight":
                        Cursor = Cursors.SizeNESW;
                        ResizeWindow(ResizeDirection.TopRight);
                        break;
                    case "bottomLeft":
                        Cursor = Cursors.SizeNESW;
                        ResizeWindow(ResizeDirection.BottomLeft);
                        break;
                    case "bottomRight":
                        Cursor = Cursors.SizeNWSE;
                        ResizeWindow(ResizeDirection.BottomRight);
                        break;
                }
            }
        }

        private void ResizeWindow(ResizeDirection direction)
        {
            // Sends the system command message 0x112 with the size command base 61440 (0xF000)
            // plus the edge code from ResizeDirection; _hwndSource must already have been set by
            // OnSourceInitialized.
            SendMessage(_hwndSource.Handle, 0x112, (IntPtr)(61440 + (int)direction), IntPtr.Zero);
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // The cast assumes the window's presentation source is an HwndSource.
            _hwndSource = (HwndSource)PresentationSource.FromVisual(this);
        }

        private void MinimizeClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void RestoreClick(object sender, RoutedEventArgs e)
        {
            // Same toggle as the double click on the drag area.
            this.WindowState = WindowState == WindowState.Normal 
                ? WindowState.Maximized 
                : WindowState.Normal;
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
