/*
 * Renders a five-item rating from TextBlocks tagged "1" to "5" inside girdRoot. Hovering one gives
 * it and every lower-tagged item the first glyph and the rest the second, leaving redraws the same
 * way from Value, and tapping stores the tapped tag in Value.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace ClassLibraryUniversal
{
    public sealed partial class UCRating : UserControl
    {
        /// <summary>
        /// Each tag from "1" to this count is looked up and cast with no null check, so all must
        /// exist.
        /// </summary>
        private const uint uiStarCount = 5;

        public int Value { get; set; }

        public UCRating()
        {
            this.InitializeComponent();
        }

        private void TextBlock_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // Tag "3" gives count 3, so items 1 to 3 get the first glyph and items 4 and 5 the
            // second.
            var count = uint.Parse((sender as TextBlock).Tag as string);

            for (uint i = 1; i <= uiStarCount; i++)
            {
                if (i <= count)
                    (Utility.FindElementByTagExhaustive(girdRoot, i.ToString()) as TextBlock).Text = "\uE0B4";
                else
                    (Utility.FindElementByTagExhaustive(girdRoot, i.ToString()) as TextBlock).Text = "\uE224";
            }
        }

        private void TextBlock_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            for (uint i = 1; i <= uiStarCount; i++)
            {
                // Value 0 gives every item the second glyph.
                if (i <= Value)
                    (Utility.FindElementByTagExhaustive(girdRoot, i.ToString()) as TextBlock).Text = "\uE0B4";
                else
                    (Utility.FindElementByTagExhaustive(girdRoot, i.ToString()) as TextBlock).Text = "\uE224";
            }
        }

        private void TextBlock_Tapped(object sender, TappedRoutedEventArgs e)
        {
            var textBlock = sender as TextBlock;
            // No redraw happens here because the hover already shows this value, and the exit
            // handler redraws from it.
            Value = (int)uint.Parse(textBlock.Tag as string);
        }
    }
}
