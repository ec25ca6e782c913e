using System.Diagnostics.CodeAnalysis;


namespace DocuSignVaultApp
{
    /// <summary>
    /// Specifies the available recipient authentication methods for sending envelopes.
    /// </summary>
    public enum RecipientAuthentication
    {
        /// <summary>
        /// Email.
        /// </summary>
        Email = 1,
        /// <summary>
        /// Access code.
        /// </summary>
        AccessCode = 2,
        /// <summary>
        /// SMS.
        /// </summary>
        Sms = 3,
        /// <summary>
        /// Phone call.
        /// </summary>
        Phone = 4,
        /// <summary>
        /// Knowledge-based authentication.
        /// </summary>
        Knowledge = 5
    }
    /// <summary>
    /// Specifies the available signature types for sending envelopes. 
    /// </summary>
    public enum SignatureType
    {
        /// <summary>
        /// DocuSign default.
        /// </summary>
        DocuSignDefault = 1,
        /// <summary>
        /// DS Electronic.
        /// </summary>
        DSElectronic = 2,
        /// <summary>
        /// DS Email.
        /// </summary>
        DSEmail = 3,
        /// <summary>
        /// EU Advanced.
        /// </summary>
        EUAdvanced = 4,
        /// <summary>
        /// IDnow.
        /// </summary>
        IDnow = 5,
        /// <summary>
        /// Signer held EU Qualified.
        /// </summary>
        SignerHeldEUQualified = 6,
        /// <summary>
        /// EU Advanced with a one-time password.
        /// </summary>
        EUAdvancedOneTimePassword = 7
    }   
}
