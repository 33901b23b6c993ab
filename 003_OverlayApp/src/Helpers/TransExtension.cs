/*
 * Markup extension that swaps a key for its translated text through TranslationManager.Instance.T,
 * with null or empty keys giving an empty string. In the designer it shows the raw key. It returns
 * a plain string, so the target keeps the text looked up when the XAML loaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using OverlayApp.Services;

namespace OverlayApp.Helpers
{
    [MarkupExtensionReturnType(typeof(string))]
    public class TransExtension : MarkupExtension
    {
        public string? Text { get; set; }

        public TransExtension() { }

        public TransExtension(string text)
        {
            Text = text;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Text)) return "";

            // A throwaway DependencyObject serves only as the argument the design-mode check
            // requires.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                return Text;
            }

            // Use TranslationManager to get the translated string
            // We pass the key (Text) to T()
            return TranslationManager.Instance.T(Text);
        }
    }
}
