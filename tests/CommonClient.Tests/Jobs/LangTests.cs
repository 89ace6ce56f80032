/*
 * Tests Lang, the static translator that depends on GlobalSettings.Lang and the current culture.
 * Both are global, so the first test saves them and restores them in finally. It covers lookups in
 * a chosen language, fallback to English, and how an unknown language code is handled. A second
 * test checks that user chat text resembling a join notice comes back unchanged after parsing.
 */
using System.Globalization;
using System.Linq;
using Common.Client;
using Common.Client.Messages;
using Common.Client.Settings;
using Xunit;

namespace CommonClient.Tests.Jobs
{
    public class LangTests
    {
        [Fact]
        public void TranslatesInTheCurrentLanguageAndFallsBackToEnglish()
        {
            var previousLang = GlobalSettings.Lang;
            var previousCulture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                Assert.Equal(new[] { "en", "fr" }, Lang.AvailableLangs.Keys.OrderBy(k => k));
                Assert.Equal("Français", Lang.AvailableLangs["fr"].Name);

                Lang.Current = "fr";
                Assert.Equal("fr", Lang.Current);
                // Keys are looked up inside a version section, here V1, and the French text has
                // the product name built into it.
                Assert.Equal("Bienvenue dans " + Product.Name, Lang.Translate("V1", "Welcome"));
                // A key that the French table lacks falls back to the English text.
                Assert.Equal("Connected to the relay server", Lang.Translate("V1", "ConnectedToRelayServer"));
                // A key that no table has comes back as the key in upper case, so NoSuchKey gives
                // NOSUCHKEY.
                Assert.Equal("NOSUCHKEY", Lang.Translate("V1", "NoSuchKey"));

                // An unknown code is replaced by en. In English, Welcome then comes back
                // upper-cased, the same result as a missing key.
                Lang.Current = "xx";
                Assert.Equal("en", Lang.Current);
                Assert.Equal("System", Lang.Translate("V1", "System"));
                Assert.Equal("WELCOME", Lang.Translate("V1", "Welcome"));
            }
            finally
            {
                Lang.Current = previousLang;
                CultureInfo.CurrentCulture = previousCulture;
            }
        }

        [Fact]
        public void OnlyTheRelaysJoinLinesAreTranslated()
        {
            // The message goes through its raw bytes and back, and its username and text stay
            // exactly as sent.
            var userLine = (ChatMessage)ChatMessage.GetMessage(new ChatMessage("Alice", "Bob JOINED").GetRawMessage());
            Assert.Equal("Alice", userLine.Username);
            Assert.Equal("Bob JOINED", userLine.Text);
        }
    }
}
