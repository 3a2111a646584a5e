/*
 * A text box that takes digits only, from typing and from pasting.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DRATARO.Widget
{
    public class NumbiricTextBox : TextBox
    {
        public NumbiricTextBox()
        {
            InputMethod.SetIsInputMethodEnabled(this, false);
            DataObject.AddPastingHandler(this, Text_Pasting);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
            base.OnPreviewTextInput(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The space key raises no text input, so it is refused here.
            if (e.Key == Key.Space) e.Handled = true;
            base.OnPreviewKeyDown(e);
        }

        private static void Text_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            var text = e.DataObject.GetData(typeof(string)) as string;
            if (text == null || !text.All(char.IsDigit)) e.CancelCommand();
        }
    }
}
