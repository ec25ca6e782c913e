/*
 * Scans a PDF with Aspose text absorbers for signing placeholders, collects the distinct
 * signature, date-signed and initials tag texts, and rejects documents whose placeholders fail
 * validation. The constructor does all the scanning: a fixed-pattern pass over every page, one
 * pass per dynamic prefix from MFTags for each of the three kinds, then Valid, then a broad pass
 * that catches placeholder-shaped text that no MFTags matcher accepts. Hide acts only when those
 * lists are non-empty, so it depends on the constructor having filled them; it reopens the file,
 * makes the placeholder text transparent and saves over it. A caller-owned stop flag aborts any
 * scan with an InformationalException.
 */
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration;

using Aspose.Pdf.Text;
using Aspose.Pdf;

using Color = Aspose.Pdf.Color;

namespace DocuSignVaultApp
{
    public class MFDocuSignDocumentTags
    {
        // Signatures
        public List<string> Signatures { get; private set; }
        // Date signed
        public List<string> DateSigned { get; private set; }
        // Initials
        public List<string> Initials { get; private set; }

        /// <summary>
        /// Starts true and becomes false when a scanned fragment reaches the
        /// MatchNoTaggingPlaceholder branch. Valid then rejects any signature or initials
        /// placeholders, but date placeholders alone are still allowed.
        /// </summary>
        public bool Taggable { get; private set; }

        public string DocumentId { get; private set; }
        public string DocumentName { get; private set; }
        /// <summary>
        /// Path of the PDF that the constructor scans and that Hide later overwrites in place.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Throws InformationalException in three cases: stop is found set between pages, Valid
        /// fails, or placeholder-shaped text matches no known form. Because stop is passed by ref,
        /// each check reads the caller's variable as it is at that moment, not a copy taken at the
        /// call.
        /// </summary>
        public MFDocuSignDocumentTags(string filePath, string documentId, string documentName, ref bool stop)
        {
            DocumentId = documentId;
            DocumentName = documentName;
            FilePath = filePath;

            Taggable = true;

            Signatures = new List<string>();
            Initials = new List<string>();
            DateSigned = new List<string>();

            // Placeholders found
            List<TextFragment> hardCodedPlaceholders = new List<TextFragment>();
            List<TextFragment> dynamicSignaturePlaceholders = new List<TextFragment>();
            List<TextFragment> dynamicDatePlaceholders = new List<TextFragment>();
            List<TextFragment> dynamicInitialsPlaceholders = new List<TextFragment>();

            List<TextFragment> allPlaceholders = new List<TextFragment>();

            // Text absorber for <#D.[1-9]#> placeholders and the no-tagging marker <#DN0#>
            TextFragmentAbsorber hardCodedPlaceholderAbsorber = new TextFragmentAbsorber(@"<#D(.[1-9]|N0)#>");

            // Passing true turns on regular-expression search, so every pattern string here is a
            // regex. Ignoring resource font errors lets the search continue past font resource
            // problems on a page.
            hardCodedPlaceholderAbsorber.TextSearchOptions = new TextSearchOptions(true);
            hardCodedPlaceholderAbsorber.TextSearchOptions.IgnoreResourceFontErrors = true;

            // Open document
            using Document pdfDocument = new Document(filePath);
            // Aspose page collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= pdfDocument.Pages.Count; i++)
            {
                // The flag is checked once per page, so an abort takes effect only between pages.
                // The three result lists are emptied before the exception is thrown.
                if (!stop)
                {
                    pdfDocument.Pages[i].Accept(hardCodedPlaceholderAbsorber);
                    foreach (TextFragment fragment in hardCodedPlaceholderAbsorber.TextFragments)
                    {
                        hardCodedPlaceholders.Add(fragment);
                    }
                }
                else
                {
                    Signatures.Clear();
                    Initials.Clear();
                    DateSigned.Clear();

                    throw new InformationalException("Document signature placeholder search interrupted. Search timeout exceeded.");
                }
            }

            // Sorts each fixed-pattern hit into one kind and adds each text once. The checks run
            // in the order signature, date, initials, so a text accepted by several matchers lands
            // in the first kind whose list does not already hold it. A text that reaches the last
            // branch only clears Taggable.
            foreach (TextFragment placeholder in hardCodedPlaceholders)
            {
                if (MFTags.MatchSignaturePlaceholder(placeholder.Text) && !Signatures.Exists(i => i == placeholder.Text))
                    Signatures.Add(placeholder.Text);
                else if (MFTags.MatchDateSignedPlaceholder(placeholder.Text) && !DateSigned.Exists(i => i == placeholder.Text))
                    DateSigned.Add(placeholder.Text);
                else if (MFTags.MatchInitialsPlaceholder(placeholder.Text) && !Initials.Exists(i => i == placeholder.Text))
                    Initials.Add(placeholder.Text);
                else if (MFTags.MatchNoTaggingPlaceholder(placeholder.Text))
                    Taggable = false;
            }

            /* * Dynamic signature placeholders * */

            foreach (string dynamicSignatureTag in MFTags.GetAllDynamicSignaturePlaceholdersPrefix())
            {
                // Each MFTags prefix is completed with one digit from 1 to 9 and the closing #>.
                // For a prefix P this finds P1#> through P9#>, but not P10#>, because a 0 follows
                // the 1 where #> is required.
                TextFragmentAbsorber dynamicPlaceholderAbsorber = new TextFragmentAbsorber(dynamicSignatureTag + @"[1-9]#>");
                dynamicPlaceholderAbsorber.TextSearchOptions = new TextSearchOptions(true);
                dynamicPlaceholderAbsorber.TextSearchOptions.IgnoreResourceFontErrors = true;

                for (int i = 1; i <= pdfDocument.Pages.Count; i++)
                {
                    if (!stop)
                    {
                        pdfDocument.Pages[i].Accept(dynamicPlaceholderAbsorber);
                        foreach (TextFragment fragment in dynamicPlaceholderAbsorber.TextFragments)
                        {
                            dynamicSignaturePlaceholders.Add(fragment);
                        }
                    }
                    else
                    {
                        Signatures.Clear();
                        Initials.Clear();
                        DateSigned.Clear();

                        throw new InformationalException("Document signature placeholder search interrupted. Search timeout exceeded.");
                    }
                }

                // The fragment list is shared across prefixes and never reset, so hits from
                // earlier prefixes are seen again on later rounds; the Exists check keeps each
                // text once. Hits are added without any matcher check, and Valid judges them
                // later.
                foreach (TextFragment placeholder in dynamicSignaturePlaceholders)
                {
                    if (!Signatures.Exists(i => i == placeholder.Text))
                        Signatures.Add(placeholder.Text);
                }
            }

            /* * Dynamic date placeholders * */

            foreach (string dynamicDateSignedTag in MFTags.GetAllDynamicDatePlaceholdersPrefix())
            {
                // Same per-prefix scan as for signatures, here feeding DateSigned.
                TextFragmentAbsorber dynamicPlaceholderAbsorber = new TextFragmentAbsorber(dynamicDateSignedTag + @"[1-9]#>");
                dynamicPlaceholderAbsorber.TextSearchOptions = new TextSearchOptions(true);
                dynamicPlaceholderAbsorber.TextSearchOptions.IgnoreResourceFontErrors = true;

                for (int i = 1; i <= pdfDocument.Pages.Count; i++)
                {
                    if (!stop)
                    {
                        pdfDocument.Pages[i].Accept(dynamicPlaceholderAbsorber);
                        foreach (TextFragment fragment in dynamicPlaceholderAbsorber.TextFragments)
                        {
                            dynamicDatePlaceholders.Add(fragment);
                        }
                    }
                    else
                    {
                        Signatures.Clear();
                        Initials.Clear();
                        DateSigned.Clear();

                        throw new InformationalException("Document signature placeholder search interrupted. Search timeout exceeded.");
                    }
                }

                foreach (TextFragment placeholder in dynamicDatePlaceholders)
                {
                    if (!DateSigned.Exists(i => i == placeholder.Text))
                        DateSigned.Add(placeholder.Text);
                }
            }

            /* * Dynamic initials placeholders * */

            foreach (string dynamicInitialsTag in MFTags.GetAllDynamicInitialsPlaceholdersPrefix())
            {
                // Same per-prefix scan again, here feeding Initials.
                TextFragmentAbsorber dynamicPlaceholderAbsorber = new TextFragmentAbsorber(dynamicInitialsTag + @"[1-9]#>");
                dynamicPlaceholderAbsorber.TextSearchOptions = new TextSearchOptions(true);
                dynamicPlaceholderAbsorber.TextSearchOptions.IgnoreResourceFontErrors = true;

                for (int i = 1; i <= pdfDocument.Pages.Count; i++)
                {
                    if (!stop)
                    {
                        pdfDocument.Pages[i].Accept(dynamicPlaceholderAbsorber);
                        foreach (TextFragment fragment in dynamicPlaceholderAbsorber.TextFragments)
                        {
                            dynamicInitialsPlaceholders.Add(fragment);
                        }
                    }
                    else
                    {
                        Signatures.Clear();
                        Initials.Clear();
                        DateSigned.Clear();

                        throw new InformationalException("Document signature placeholder search interrupted. Search timeout exceeded.");
                    }
                }

                foreach (TextFragment placeholder in dynamicInitialsPlaceholders)
                {
                    if (!Initials.Exists(i => i == placeholder.Text))
                        Initials.Add(placeholder.Text);
                }
            }

            /* * Validation * */

            if (!Valid())
                throw new InformationalException(string.Format("The document \"{0}\" contains invalid placeholders, or some of the required placeholders are missing. For more assistance, contact your M-Files administrator.", DocumentName));

            /* * Check for non-matching placeholders * */

            // Text absorber for placeholders
            TextFragmentAbsorber textAbsorber = new TextFragmentAbsorber(@"<#D(S|I|D).*?#>");
            // The lazy .*? stops at the first #> after <#DS, <#DI or <#DD. Two adjacent tags
            // therefore come back as two fragments, not one fragment spanning both.
            textAbsorber.TextSearchOptions = new TextSearchOptions(true);
            textAbsorber.TextSearchOptions.IgnoreResourceFontErrors = true;

            for (int i = 1; i <= pdfDocument.Pages.Count; i++)
            {
                if (!stop)
                {
                    pdfDocument.Pages[i].Accept(textAbsorber);
                    foreach (TextFragment fragment in textAbsorber.TextFragments)
                    {
                        allPlaceholders.Add(fragment);
                    }
                }
                else
                {
                    Signatures.Clear();
                    Initials.Clear();
                    DateSigned.Clear();

                    throw new InformationalException("Document signature placeholder search interrupted. Search timeout exceeded.");
                }
            }

            // Build list of non-matching placeholders
            List<string> nonMatchingPlaceholders = new List<string>();
            // A fragment counts as non-matching only if all six MFTags matchers reject it, which
            // covers both fixed and dynamic forms. Valid has already run, so a document with a bad
            // mix of placeholders fails on that earlier message before it reaches this one.
            foreach (TextFragment fragment in allPlaceholders)
            {
                if (!MFTags.MatchSignaturePlaceholder(fragment.Text) &&
                    !MFTags.MatchInitialsPlaceholder(fragment.Text) &&
                    !MFTags.MatchDateSignedPlaceholder(fragment.Text) &&
                    !MFTags.MatchDynamicSignaturePlaceholder(fragment.Text) &&
                    !MFTags.MatchDynamicDateSignedPlaceholder(fragment.Text) &&
                    !MFTags.MatchDynamicInitialsPlaceholder(fragment.Text))
                    nonMatchingPlaceholders.Add(fragment.Text);
            }

            // Every offending text appears in the exception message, one per line. The list is not
            // deduplicated, so a text repeated in the PDF appears repeatedly.
            if (nonMatchingPlaceholders.Count > 0)
                throw new InformationalException(string.Format("The following placeholders were found, which don't match any of the allowed values:\n\n{1}\n\nFor more assistance, contact your M-Files administrator.", DocumentName, string.Join("\n", nonMatchingPlaceholders)));
        }

        /// <summary>
        /// Returns false without opening the file when the constructor collected no placeholders.
        /// Otherwise it makes every fixed and dynamic placeholder transparent, saves over FilePath
        /// and returns true. The text stays in the PDF; only its color changes.
        /// </summary>
        public bool Hide()
        {
            // Hide special tags (placeholder text color = transparent)
            if (Signatures.Any() || Initials.Any() || DateSigned.Any())
            {
                // Unlike the constructor's fixed pattern, this one has no N0 alternative and
                // requires a digit from 1 to 9, so the no-tagging marker keeps its color.
                TextFragmentAbsorber placeholderAbsorber = new TextFragmentAbsorber(@"<#D.[1-9]#>");

                placeholderAbsorber.TextSearchOptions = new TextSearchOptions(true);
                placeholderAbsorber.TextSearchOptions.IgnoreResourceFontErrors = true;

                using Document pdfDocument = new Document(FilePath);

                // Accepting on the whole page collection gathers matches from every page in one
                // call. The stop flag is not checked anywhere in Hide.
                pdfDocument.Pages.Accept(placeholderAbsorber);

                foreach (TextFragment fragment in placeholderAbsorber.TextFragments)
                {
                    fragment.TextState.ForegroundColor = Color.Transparent;
                }

                foreach (string dynamicSignatureTag in MFTags.GetAllDynamicSignaturePlaceholdersPrefix())
                {
                    TextFragmentAbsorber dynamicPlaceholderAbsorber = new TextFragmentAbsorber(dynamicSignatureTag + @"[1-9]#>");

                    dynamicPlaceholderAbsorber.TextSearchOptions = new TextSearchOptions(true);
                    dynamicPlaceholderAbsorber.TextSearchOptions.IgnoreResourceFontErrors = true;

                    pdfDocument.Pages.Accept(dynamicPlaceholderAbsorber);

                    foreach (TextFragment fragment in dynamicPlaceholderAbsorber.TextFragments)
                    {
                        fragment.TextState.ForegroundColor = Color.Transparent;
                    }
                }

                foreach (string dynamicDateSignedTag in MFTags.GetAllDynamicDatePlaceholdersPrefix())
                {
                    TextFragmentAbsorber dynamicPlaceholderAbsorber = new TextFragmentAbsorber(dynamicDateSignedTag + @"[1-9]#>");

                    dynamicPlaceholderAbsorber.TextSearchOptions = new TextSearchOptions(true);
                    dynamicPlaceholderAbsorber.TextSearchOptions.IgnoreResourceFontErrors = true;

                    pdfDocument.Pages.Accept(dynamicPlaceholderAbsorber);

                    foreach (TextFragment fragment in dynamicPlaceholderAbsorber.TextFragments)
                    {
                        fragment.TextState.ForegroundColor = Color.Transparent;
                    }
                }

                foreach (string dynamicInitialsTag in MFTags.GetAllDynamicInitialsPlaceholdersPrefix())
                {
                    TextFragmentAbsorber dynamicPlaceholderAbsorber = new TextFragmentAbsorber(dynamicInitialsTag + @"[1-9]#>");

                    dynamicPlaceholderAbsorber.TextSearchOptions = new TextSearchOptions(true);
                    dynamicPlaceholderAbsorber.TextSearchOptions.IgnoreResourceFontErrors = true;

                    pdfDocument.Pages.Accept(dynamicPlaceholderAbsorber);

                    foreach (TextFragment fragment in dynamicPlaceholderAbsorber.TextFragments)
                    {
                        fragment.TextState.ForegroundColor = Color.Transparent;
                    }
                }

                // Writes over the source file, so after Hide the document on disk has transparent
                // placeholders.
                pdfDocument.Save(FilePath);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Each kind passes if its list is empty, if every entry is a standard placeholder, or if
        /// every entry is dynamic; mixing the two forms fails. Example: a signature list with one
        /// text that only the standard matcher accepts and one that only the dynamic matcher
        /// accepts leaves sigStandard and sigDynamic both false, so valid becomes false.
        /// </summary>
        public bool Valid()
        {
            bool valid = true;

            // Signature placeholders
            bool sigStandard = true;
            bool sigDynamic = true;

            for (int i = 0; i < Signatures.Count; i++)
            {
                if (!MFTags.MatchSignaturePlaceholder(Signatures[i]))
                    sigStandard = false;

                if (!MFTags.MatchDynamicSignaturePlaceholder(Signatures[i]))
                    sigDynamic = false;
            }

            // When every entry is standard, each one must also pass
            // MatchStandardSignaturePlaceholder. An empty list leaves both flags true, and this
            // loop does nothing.
            if (sigStandard)
            {
                for (int i = 0; i < Signatures.Count; i++)
                {
                    if (!MFTags.MatchStandardSignaturePlaceholder(Signatures[i]))
                        valid = false;
                }
            }
            else if (sigDynamic)
            {
                for (int i = 0; i < Signatures.Count; i++)
                {
                    if (!MFTags.MatchDynamicSignaturePlaceholder(Signatures[i]))
                        valid = false;
                }
            }
            else
            {
                valid = false;
            }

            // Initials placeholders
            bool initialsStandard = true;
            bool initialsDynamic = true;

            for (int i = 0; i < Initials.Count; i++)
            {
                if (!MFTags.MatchInitialsPlaceholder(Initials[i]))
                    initialsStandard = false;

                if (!MFTags.MatchDynamicInitialsPlaceholder(Initials[i]))
                    initialsDynamic = false;
            }

            // Initials follow the same rule, with MatchStandardInitialsPlaceholder as the extra
            // check on standard entries.
            if (initialsStandard)
            {
                for (int i = 0; i < Initials.Count; i++)
                {
                    if (!MFTags.MatchStandardInitialsPlaceholder(Initials[i]))
                        valid = false;
                }
            }
            else if (initialsDynamic)
            {
                for (int i = 0; i < Initials.Count; i++)
                {
                    if (!MFTags.MatchDynamicInitialsPlaceholder(Initials[i]))
                        valid = false;
                }
            }
            else
            {
                valid = false;
            }

            // Date placeholders
            bool dateStandard = true;
            bool dateDynamic = true;

            for (int i = 0; i < DateSigned.Count; i++)
            {
                if (!MFTags.MatchDateSignedPlaceholder(DateSigned[i]))
                    dateStandard = false;

                if (!MFTags.MatchDynamicDateSignedPlaceholder(DateSigned[i]))
                    dateDynamic = false;
            }

            // Dates follow the same rule. The no-tagging check below ignores them, so a
            // non-taggable document may still hold date placeholders.
            if (dateStandard)
            {
                for (int i = 0; i < DateSigned.Count; i++)
                {
                    if (!MFTags.MatchStandardDateSignedPlaceholder(DateSigned[i]))
                        valid = false;
                }
            }
            else if (dateDynamic)
            {
                for (int i = 0; i < DateSigned.Count; i++)
                {
                    if (!MFTags.MatchDynamicDateSignedPlaceholder(DateSigned[i]))
                        valid = false;
                }
            }
            else
            {
                valid = false;
            }

            // No tagging
            if (!Taggable)
            {
                // If no tagging but has placeholders that can be tagged, it's invalid
                if (Initials.Count > 0 || Signatures.Count > 0)
                    valid = false;
            }

            return valid;
        }
    }
}
