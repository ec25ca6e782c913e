/*
 * Stores one JSON-serialized object under a key in an M-Files named value namespace and creates it
 * from a default instance on first load. Load reads the namespace; if the key is missing or empty,
 * it writes new T() through Save, rereads, then deserializes. Save reuses the namespace already
 * read by Load if there is one.
 */
using System;

using MFilesAPI;

using MFiles.VAF.Common;

using Newtonsoft.Json;

namespace DocuSignVaultApp
{
    public static class MFNamedValuesExtensions
    {
        /// <summary>
        /// Any exception from the lookup or the string cast, such as a missing key or a non-string
        /// value, gives an empty string.
        /// </summary>
        public static string GetValueOrEmpty(this NamedValues namedValues, string key)
        {
            try
            {
                return (string)namedValues[key];
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    public class MFNamedValues
    {
        public MFNamedValueType Type { get; private set; }
        public string NameSpace { get; private set; }
        public string Key { get; private set; }

        NamedValues StoredValues { get; set; }

        public MFNamedValues(MFNamedValueType type, string nameSpace, string key)
        {
            Type = type;
            NameSpace = nameSpace;
            Key = key;

            StoredValues = null;
        }

        public T Load<T>(Vault vault) where T : new()
        {
            StoredValues = vault.NamedValueStorageOperations.GetNamedValues(Type, NameSpace);
            if (StoredValues.GetValueOrEmpty(Key) == "")
            {
                Save(vault, new T());
                StoredValues = vault.NamedValueStorageOperations.GetNamedValues(Type, NameSpace);
            }
            return JsonConvert.DeserializeObject<T>(StoredValues.GetValueOrEmpty(Key));
        }

        public void Save<T>(Vault vault, T value)
        {
            try
            {
                StoredValues = StoredValues ?? vault.NamedValueStorageOperations.GetNamedValues(Type, NameSpace);
                StoredValues[Key] = JsonConvert.SerializeObject(value, Formatting.Indented);
                vault.NamedValueStorageOperations.SetNamedValues(Type, NameSpace, StoredValues);
            }
            catch (Exception e)
            {
                // The error is written to the event log and not rethrown, so callers get no signal
                // that the save failed.
                SysUtils.ReportErrorToEventLog("Named values couldn't be saved to the named value storage.\n" + e.Message);
            }
        }
    }
}
