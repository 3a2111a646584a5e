/*
 * A message box drawn over its window: a shade, the message and an OK and a Cancel button. The
 * caller sets Message (and Ok, Cancel for the button texts), drops earlier handlers with
 * InvoClear, adds OkClick or CancelClick and calls Show. Either button hides the box and raises
 * its event; with ClickSpace, a click on the shade hides it as Cancel does.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRATARO.Widget
{
    public class TipBox : UserControl
    {
        private readonly TextBlock message = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(20), HorizontalAlignment = HorizontalAlignment.Center
        };
        private readonly string defaultOk, defaultCancel;

        public Button Button_Ok { get; } = new Button { Width = 100, Height = 32, Margin = new Thickness(10) };

        public Button Button_Cancel { get; } = new Button { Width = 100, Height = 32, Margin = new Thickness(10) };

        public event EventHandler OkClick;

        public event EventHandler CancelClick;

        public bool isShow { get; private set; }

        public bool ClickSpace { get; set; }

        public TipBox()
        {
            defaultOk = Find("Yes", "OK");
            defaultCancel = Find("Cancel", "Cancel");
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(Button_Ok);
            buttons.Children.Add(Button_Cancel);
            var body = new StackPanel();
            body.Children.Add(message);
            body.Children.Add(buttons);
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x17, 0x1F, 0x30)), CornerRadius = new CornerRadius(6),
                MinWidth = 320, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Child = body
            };
            card.MouseLeftButtonDown += (sender, e) => e.Handled = true;
            Content = new Grid { Background = new SolidColorBrush(Color.FromArgb(0xAA, 0, 0, 0)), Children = { card } };
            MouseLeftButtonDown += Space_Click;
            Button_Ok.Click += (sender, e) => { Hide(); OkClick?.Invoke(this, EventArgs.Empty); };
            Button_Cancel.Click += (sender, e) => { Hide(); CancelClick?.Invoke(this, EventArgs.Empty); };
            Reset();
            Visibility = Visibility.Collapsed;
        }

        private static string Find(string key, string fallback)
        {
            return Application.Current?.TryFindResource(key) as string ?? fallback;
        }

        public string Message
        {
            get { return message.Text; }
            set { message.Text = value; }
        }

        public string Ok
        {
            get { return Button_Ok.Content as string; }
            set { Button_Ok.Content = value; }
        }

        public string Cancel
        {
            get { return Button_Cancel.Content as string; }
            set { Button_Cancel.Content = value; }
        }

        // Back to an empty message, the default button texts and both buttons showing.
        public void Reset()
        {
            Message = "";
            Ok = defaultOk;
            Cancel = defaultCancel;
            Button_Ok.Visibility = Visibility.Visible;
            Button_Cancel.Visibility = Visibility.Visible;
        }

        // Drops the handlers that earlier callers added.
        public void InvoClear()
        {
            OkClick = null;
            CancelClick = null;
        }

        public void Show()
        {
            isShow = true;
            Visibility = Visibility.Visible;
        }

        private void Hide()
        {
            isShow = false;
            Visibility = Visibility.Collapsed;
        }

        private void Space_Click(object sender, MouseButtonEventArgs e)
        {
            if (!ClickSpace) return;
            Hide();
            CancelClick?.Invoke(this, EventArgs.Empty);
        }
    }
}
