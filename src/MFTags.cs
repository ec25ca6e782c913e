/*
 * Holds the text markers that place signature, initials and date fields in documents sent for
 * signing, and answers whether a found string is one of them. Nine standard markers of each kind
 * sit in fixed arrays indexed from 0, so index 0 gives the marker ending in 1. Dynamic markers and
 * their regex-escaped prefixes live in static lists that are filled while signers are added and
 * read while documents are scanned and tabs are built. These lists are static, so every caller in
 * the process shares them. Entries from one run stay visible to the next unless
 * ClearAllDynamicPlaceholders runs between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration;

namespace DocuSignVaultApp
{
    /// <summary>
    /// A tag for document being signed with DocuSign
    /// </summary>
    /// Standard tags have the form (tab can be one of {S, I, D} for signature, initials and date):
    ///   <#D{tab}{n}#> where n = 1,2,...,9
    ///
    /// They are retrieved with a given 0-based index for each signer by MFTags.{Signature, Initials, Date}Placeholder(index)
    ///
    public static class MFTags
    {
        /* tags */
        private static string[] SignaturePlaceholders = {"<#DS1#>", "<#DS2#>", "<#DS3#>", "<#DS4#>", "<#DS5#>", "<#DS6#>", "<#DS7#>", "<#DS8#>", "<#DS9#>"};
        /// <summary>
        /// The initials and date arrays follow the same position rule as the signature array:
        /// position n holds the marker numbered n + 1, and all three arrays have nine entries.
        /// </summary>
        private static string[] InitialsPlaceholders = {"<#DI1#>", "<#DI2#>", "<#DI3#>", "<#DI4#>", "<#DI5#>", "<#DI6#>", "<#DI7#>", "<#DI8#>", "<#DI9#>"};
        private static string[] DatePlaceholders = { "<#DD1#>", "<#DD2#>", "<#DD3#>", "<#DD4#>", "<#DD5#>", "<#DD6#>", "<#DD7#>", "<#DD8#>", "<#DD9#>" };
        /// <summary>
        /// A single marker with no index; MatchNoTaggingPlaceholder compares against it by exact
        /// string equality.
        /// </summary>
        private static string NoTaggingPlaceholder = "<#DN0#>";
        /// <summary>
        /// Full dynamic markers, one per signer, of the form "&lt;#DS.{property}.{n}#&gt;" as built
        /// when signers are added; Contains on these lists is an exact, case-sensitive match.
        /// </summary>
        private static List<String> DynamicSignaturePlaceholders = new List<String>();
        /// <summary>
        /// Prefix entries are passed through Regex.Escape before being added, so each one can sit
        /// inside a regular expression as literal text; one entry is added per signer property that
        /// resolved to at least one signer.
        /// </summary>
        private static List<String> DynamicSignaturePlaceholdersPrefix = new List<String>();
        private static List<String> DynamicDatePlaceholders = new List<String>();
        private static List<String> DynamicDatePlaceholdersPrefix = new List<String>();
        private static List<String> DynamicInitialsPlaceholders = new List<String>();
        private static List<String> DynamicInitialsPlaceholdersPrefix = new List<String>();

        public static string SignaturePlaceholder(int index)
        {
            // An index of 9 or more becomes an InformationalException with a readable message
            // rather than an array index error.
            if (SignaturePlaceholders.Length <= index)
            {
                throw new InformationalException("No signature placeholder available.");
            }
            return SignaturePlaceholders[index];
        }

        public static int SignaturePlaceholdersCount()
        {
            return SignaturePlaceholders.Length;
        }

        /// <summary>
        /// Returns the internal array itself, not a copy, so changing an element through the result
        /// changes the markers for every later call.
        /// </summary>
        public static string[] GetAllSignaturePlaceholders()
        {
            return SignaturePlaceholders;
        }

        public static bool MatchSignaturePlaceholder(string match)
        {
            // Matches against all nine standard markers, however many signers have been
            // registered.
            return SignaturePlaceholders.Contains(match);
        }

        public static string DatePlaceholder(int index)
        {
            if (DatePlaceholders.Length <= index)
            {
                throw new InformationalException("No date placeholder available.");
            }
            return DatePlaceholders[index];
        }

        /// <summary>
        /// Returns the live list, so entries added later also appear through a reference the caller
        /// already holds.
        /// </summary>
        public static List<string> GetAllDynamicDatePlaceholdersPrefix()
        {
            return DynamicDatePlaceholdersPrefix;
        }

        public static bool MatchDateSignedPlaceholder(string match)
        {
            return DatePlaceholders.Contains(match);
        }

        /// <summary>
        /// Duplicates are not filtered; adding the same marker twice leaves two entries, which
        /// raises the count used by MatchStandardDateSignedPlaceholder.
        /// </summary>
        public static void AddDynamicDatePlaceholder(string dynamicDatePlaceholder)
        {
            DynamicDatePlaceholders.Add(dynamicDatePlaceholder);
        }

        public static bool MatchDynamicDateSignedPlaceholder(string match)
        {
            return DynamicDatePlaceholders.Contains(match);
        }

        public static bool MatchStandardDateSignedPlaceholder(string match)
        {
            // Only the first N standard date markers count, where N is the number of registered
            // dynamic date markers; with two registered, "<#DD1#>" and "<#DD2#>" match but
            // "<#DD3#>" does not, and with none registered nothing matches.
            return DatePlaceholders.Take(DynamicDatePlaceholders.Count).Contains(match);
        }

        public static void AddDynamicDatePlaceholderPrefix(string dynamicDatePlaceholderPrefix)
        {
            DynamicDatePlaceholdersPrefix.Add(dynamicDatePlaceholderPrefix);
        }

        public static void ClearAllDynamicDatePlaceholders()
        {
            DynamicDatePlaceholders.Clear();
        }

        public static void ClearAllDynamicDatePlaceholdersPrefix()
        {
            DynamicDatePlaceholdersPrefix.Clear();
        }

        public static string InitialsPlaceholder(int index)
        {
            if (InitialsPlaceholders.Length <= index)
            {
                throw new InformationalException("No initials placeholder available.");
            }
            return InitialsPlaceholders[index];
        }

        public static string[] GetAllInitialsPlaceholders()
        {
            return InitialsPlaceholders;
        }

        public static bool MatchInitialsPlaceholder(string match)
        {
            return InitialsPlaceholders.Contains(match);
        }

        public static bool MatchNoTaggingPlaceholder(string match)
        {
            return NoTaggingPlaceholder == match;
        }

        /// <summary>
        /// The index is the position in registration order across all signer properties, not the
        /// signer number inside one property.
        /// </summary>
        public static string DynamicSignaturePlaceholder(int index)
        {
            if (DynamicSignaturePlaceholders.Count <= index)
            {
                throw new InformationalException("No signature placeholder available.");
            }
            return DynamicSignaturePlaceholders[index];
        }

        public static List<string> GetAllDynamicSignaturePlaceholders()
        {
            return DynamicSignaturePlaceholders;
        }

        public static List<string> GetAllDynamicSignaturePlaceholdersPrefix()
        {
            return DynamicSignaturePlaceholdersPrefix;
        }

        public static bool MatchDynamicSignaturePlaceholder(string match)
        {
            return DynamicSignaturePlaceholders.Contains(match);
        }
        public static bool MatchStandardSignaturePlaceholder(string match)
        {
            // Same limit as the date version: the number of registered dynamic signature markers
            // decides how many standard signature markers are accepted.
            return SignaturePlaceholders.Take(DynamicSignaturePlaceholders.Count).Contains(match);
        }

        public static void ClearAllDynamicSignaturePlaceholders()
        {
            DynamicSignaturePlaceholders.Clear();
        }

        public static void ClearAllDynamicSignaturePlaceholdersPrefix()
        {
            DynamicSignaturePlaceholdersPrefix.Clear();
        }

        public static void AddDynamicSignaturePlaceholder(string dynamicSignaturePlaceholder)
        {
            DynamicSignaturePlaceholders.Add(dynamicSignaturePlaceholder);
        }

        public static void AddDynamicSignaturePlaceholderPrefix(string dynamicSignaturePlaceholderPrefix)
        {
            DynamicSignaturePlaceholdersPrefix.Add(dynamicSignaturePlaceholderPrefix);
        }

        public static string DynamicInitialsPlaceholder(int index)
        {
            if (DynamicInitialsPlaceholders.Count <= index)
            {
                throw new InformationalException("No initials placeholder available.");
            }
            return DynamicInitialsPlaceholders[index];
        }

        public static List<string> GetAllDynamicInitialsPlaceholders()
        {
            return DynamicInitialsPlaceholders;
        }

        public static List<string> GetAllDynamicInitialsPlaceholdersPrefix()
        {
            return DynamicInitialsPlaceholdersPrefix;
        }

        public static bool MatchDynamicInitialsPlaceholder(string match)
        {
            return DynamicInitialsPlaceholders.Contains(match);
        }

        public static bool MatchStandardInitialsPlaceholder(string match)
        {
            // Same rule for initials: three registered dynamic initials markers accept "<#DI1#>"
            // to "<#DI3#>" only.
            return InitialsPlaceholders.Take(DynamicInitialsPlaceholders.Count).Contains(match);
        }

        public static void ClearAllDynamicInitialsPlaceholders()
        {
            DynamicInitialsPlaceholders.Clear();
        }

        public static void ClearAllDynamicInitialsPlaceholdersPrefix()
        {
            DynamicInitialsPlaceholdersPrefix.Clear();
        }

        public static void AddDynamicInitialsPlaceholder(string dynamicInitialsPlaceholder)
        {
            DynamicInitialsPlaceholders.Add(dynamicInitialsPlaceholder);
        }

        public static void AddDynamicInitialsPlaceholderPrefix(string dynamicInitialsPlaceholderPrefix)
        {
            DynamicInitialsPlaceholdersPrefix.Add(dynamicInitialsPlaceholderPrefix);
        }

        /// <summary>
        /// Empties all six dynamic lists; the standard arrays and the no-tagging marker are left as
        /// they are.
        /// </summary>
        public static void ClearAllDynamicPlaceholders()
        {
            ClearAllDynamicSignaturePlaceholders();
            ClearAllDynamicInitialsPlaceholders();
            ClearAllDynamicDatePlaceholders();
            ClearAllDynamicSignaturePlaceholdersPrefix();
            ClearAllDynamicInitialsPlaceholdersPrefix();
            ClearAllDynamicDatePlaceholdersPrefix();
        }
    }

}
