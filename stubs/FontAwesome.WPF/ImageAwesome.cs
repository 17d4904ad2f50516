// Stand-in for the FontAwesome.WPF package, which is not served: ImageAwesome with the Icon and
// Spin properties, and the two icons that the wizard shows, mapped to the package's XAML
// namespace. The icon is a blank placeholder that spins while Spin is set.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        None,
        Spinner,
        Refresh
    }

    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(FontAwesomeIcon), typeof(ImageAwesome), new PropertyMetadata(FontAwesomeIcon.None));

        public static readonly DependencyProperty SpinProperty =
            DependencyProperty.Register("Spin", typeof(bool), typeof(ImageAwesome), new PropertyMetadata(false, OnSpinChanged));

        public FontAwesomeIcon Icon
        {
            get { return (FontAwesomeIcon)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public bool Spin
        {
            get { return (bool)GetValue(SpinProperty); }
            set { SetValue(SpinProperty, value); }
        }

        private static void OnSpinChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (ImageAwesome)d;
            var rotation = new RotateTransform();
            image.RenderTransformOrigin = new Point(0.5, 0.5);
            image.RenderTransform = rotation;
            if ((bool)e.NewValue)
            {
                rotation.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            }
        }
    }
}
