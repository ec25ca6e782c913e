using System;

using MFilesAPI;

using MFiles.VAF.Common;

using Newtonsoft.Json;

namespace DocuSignVaultApp
{
    public static class MFNamedValuesExtensions
    {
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

        NamedValues NValues { get; set; }

        public MFNamedValues(MFNamedValueType type, string nameSpace, string key)
        {
            Type = type;
            NameSpace = nameSpace;
            Key = key;

            NValues = null;
        }

        public T Load<T>(Vault vault) where T : new()
        {
            NValues = vault.NamedValueStorageOperations.GetNamedValues(Type, NameSpace);
            if (NValues.GetValueOrEmpty(Key) == "")
            {
                Save(vault, new T());
                NValues = vault.NamedValueStorageOperations.GetNamedValues(Type, NameSpace);
            }
            return JsonConvert.DeserializeObject<T>(NValues.GetValueOrEmpty(Key));
        }

        public void Save<T>(Vault vault, T t)
        {
            try
            {
                NValues = NValues ?? vault.NamedValueStorageOperations.GetNamedValues(Type, NameSpace);
                NValues[Key] = JsonConvert.SerializeObject(t, Formatting.Indented);
                vault.NamedValueStorageOperations.SetNamedValues(Type, NameSpace, NValues);
            }
            catch (Exception e)
            {
                SysUtils.ReportErrorToEventLog("Named values couldn't be saved to the named value storage.\n" + e.Message);
            }
        }
    }
}
