/*
 * Holds a deserialized authentication result: a typed header, a configuration name, and named
 * outputs whose values carry a data type and a text token.
 */
using MFiles.VAF.Configuration.AdminConfigurations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DocuSignVaultApp
{
	public class AuthenticationData
	{
		public Type __type { get; set; }

		public string configurationName { get; set; }

		public IList<Output> output { get; set; }

		public class Type
		{
			public string name { get; set; }

			public int version { get; set; }
		}

		public class Output
		{
			public string name { get; set; }

			public Value value { get; set; }

			public class Value
			{
				public string dataType { get; set; }

				/// <summary>
				/// Maps the JSON key "value" explicitly onto the nested token object.
				/// </summary>
				[JsonProperty("value")]
				public TokenValue value { get; set; }

				public class TokenValue
				{
					public string text { get; set; }
				}
			}
		}
	}
}
