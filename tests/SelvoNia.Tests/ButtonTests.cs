/*
 * Checks three user-interface helpers inside this process: the colours and cursor the button
 * control takes for its default, red, link and disabled states, how the Localization singleton
 * picks a locale and falls back, and the two results of WindowForeground.BringToFront.
 */
using System.Drawing;
using System.Windows.Forms;
using SelvoNia.Controls;
using SelvoNia.Utils;
using Xunit;

namespace SelvoNia.Tests
{
    /// <summary>
    /// Needs a display (xvfb-run).
    /// </summary>
    public class ButtonTests
    {
        [Fact]
        public void Button_TakesTheColoursOfItsStyleAndState()
        {
            HPButton button = new HPButton();
            // Colours are compared as ARGB integers because Color equality also compares names,
            // and a named colour would not equal the same colour parsed from HTML.
            Assert.Equal(ColorTranslator.FromHtml("#0096D6").ToArgb(), button.BackColor.ToArgb());

            button.IsRedButton = true;
            Assert.Equal(ColorTranslator.FromHtml("#D7410B").ToArgb(), button.BackColor.ToArgb());

            // The link style wins over the red one: the background turns white and the cursor
            // becomes a hand even though IsRedButton is still true.
            button.IsLinkButton = true;
            Assert.Equal(Color.White.ToArgb(), button.BackColor.ToArgb());
            Assert.Equal(Cursors.Hand, button.Cursor);
            // Turning the red style off does not clear the link style.
            button.IsRedButton = false;
            Assert.True(button.IsLinkButton);

            button.IsLinkButton = false;
            // A disabled button is gray with the default cursor.
            button.Enabled = false;
            Assert.Equal(Color.Gray.ToArgb(), button.BackColor.ToArgb());
            Assert.Equal(Cursors.Default, button.Cursor);
        }

        [Fact]
        public void Localization_ChoosesTheLocaleWithFallbacks()
        {
            // Mixed-case arguments still select the German strings. A key with no translation
            // comes back unchanged as the key itself.
            Localization.Instance.Initialize("DE", "de");
            Assert.Equal("Abbrechen", Localization.Instance.GetTranslationFromKey("Cancel"));
            Assert.Equal("NoSuchKey", Localization.Instance.GetTranslationFromKey("NoSuchKey"));

            // With these arguments the English text is returned.
            Localization.Instance.Initialize("fr", "FR");
            Assert.Equal("Cancel", Localization.Instance.GetTranslationFromKey("Cancel"));
            Assert.False(Localization.Instance.IsRTL());

            // For Arabic, SetRTLMode must set both RightToLeft and RightToLeftLayout on the form.
            Localization.Instance.Initialize("ar", "");
            using (Form form = new Form())
            {
                Localization.Instance.SetRTLMode(form);
                Assert.Equal(RightToLeft.Yes, form.RightToLeft);
                Assert.True(form.RightToLeftLayout);
            }
        }

        [Fact]
        public void BringToFront_RaisesTheFormThenFindsItInFront()
        {
            using (Form form = new Form())
            {
                // On the first call the new form is not in front, so it is raised and the call
                // returns false. The second call finds it in front and returns true.
                Assert.False(WindowForeground.BringToFront(form));
                Assert.True(WindowForeground.BringToFront(form));
            }
        }
    }
}
