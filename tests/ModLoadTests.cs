/*
 * Checks the loaded mod in one pass. It confirms there are no load errors, that all 18 DefOf
 * fields are bound, the settings category and a menu provider from the mod's assembly. It then
 * confirms that every translation key the sources name can be translated and that one message
 * formats as expected.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RimWorld;
using Verse;
using Xunit;

namespace Tests
{
    public class ModLoadTests : Colony
    {
        [Fact]
        public void RootLoadsAsAModWithEveryDefOfBoundAndEveryKeyTranslated()
        {
            Assert.Empty(Log.Errors);
            Assembly mod = Pack.assemblies.Single();
            var defOfFields = mod.GetTypes().Where(t => t.IsDefined(typeof(DefOfAttribute)))
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static)).ToList();
            Assert.Equal(18, defOfFields.Count);
            Assert.All(defOfFields, f => Assert.NotNull(f.GetValue(null)));
            Assert.Equal("Tickle Your Pawn", Mod.SettingsCategory());
            Assert.Contains(FloatMenuMakerMap.providers, p => p.GetType().Assembly == mod);

            // Keys come from every quoted TYP_Settings_, TYP_FloatMenu_ or TYP_Message_ literal in
            // src, plus TYP_Outcome_ joined to each TickleOutcome name. Requiring more than 20
            // keys catches a scan that finds next to nothing.
            string code = string.Concat(Directory.GetFiles(Path.Combine(Root, "src"), "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
            var keys = Regex.Matches(code, "\"(TYP_(?:Settings|FloatMenu|Message)_\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value)
                .Concat(Enum.GetNames(typeof(TickleYourPawn.Utility.TickleOutcome)).Select(n => "TYP_Outcome_" + n)).Distinct().ToList();
            Assert.True(keys.Count > 20);
            Assert.All(keys, k => Assert.True(k.CanTranslate(), k));
            Assert.Equal("Alice tickled Bob: " + "TYP_Outcome_Playful".Translate() + ".", "TYP_Message_Tickled".Translate("Alice", "Bob", "TYP_Outcome_Playful".Translate()));
        }
    }
}
