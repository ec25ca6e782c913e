/*
 * Defines the Quick Send and Sign settings shown in the vault's configuration editor.
 * QuickSendAndSignConf holds the switches that enable the feature and choose between the sender's
 * account and the integration account. It nests QuickSendAndSignVisibilityConf, which limits when
 * the Send with DocuSign button appears by edit permission, workflow states and object types.
 * DataMember marks what is serialized, and JsonConfEditor supplies labels, help and defaults.
 */
using MFiles.VAF;
using MFiles.VAF.Core;
using MFiles.VAF.Configuration;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Schema;

namespace DocuSignVaultApp
{
    [DataContract]
    public class QuickSendAndSignVisibilityConf
    {
        /// <summary>
        /// True in both the initializer and the editor default, so edit permission is required
        /// unless an administrator turns it off.
        /// </summary>
        [DataMember]
        [JsonConfEditor(DefaultValue = true, Label = "Require Edit Permissions", HelpText = "When this is set to \"Yes\", the edit permissions to a document are necessary to use Quick Send and Sign.")]
        public bool DocuSign_Show_Only_With_Edit_Permission_Enabled { get; set; } = true;

        /// <summary>
        /// An empty list lifts the workflow restriction, and the initializer makes new
        /// configurations start that way.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Label = "Workflow States for Quick Send and Sign", IsRequired = false, HelpText = "List of workflow states that allow Quick Send and Sign. If no workflow states are added, Quick Send and Sign is enabled for all workflow states.")]
        public List<AllowedWorkflowState> AllowedStates = new List<AllowedWorkflowState>();

        /// <summary>
        /// RefMember ties each entry to the workflow chosen in DocuSign_Enabled_Worflow, and the
        /// state is selected against that workflow.
        /// </summary>
        [DataContract]
        [MFWorkflow(RefMember = nameof(DocuSign_Enabled_Worflow))]
        public class AllowedWorkflowState
        {
            /// <summary>
            /// Required with AllowEmpty false makes the editor demand a workflow in every entry;
            /// the state below follows the same rule.
            /// </summary>
            [MFWorkflow(Required = true, AllowEmpty = false)]
            [DataMember]
            [JsonConfEditor(Label = "Workflow", HelpText = "Select a workflow that allows Quick Send and Sign.")]
            public MFIdentifier DocuSign_Enabled_Worflow { get; set; }

            [MFState(Required = true, AllowEmpty = false)]
            [DataMember]
            [JsonConfEditor(Label = "Workflow State", HelpText = "Select the workflow state that allows Quick Send and Sign.")]
            public MFIdentifier DocuSign_Enabled_Workflow_State { get; set; }
        }

        /// <summary>
        /// An empty list lifts the object type restriction, and the initializer makes new
        /// configurations start that way.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Label = "Object Types for Quick Send and Sign", IsRequired = false, HelpText = "List of object types that allow Quick Send and Sign. If no object types are added, Quick Send and Sign is enabled for all object types.")]
        public List<AllowedType> AllowedObjectTypes = new List<AllowedType>();

        [DataContract]
        public class AllowedType
        {
            /// <summary>
            /// Every entry must name an object type; an empty entry does not count as meaning all
            /// types.
            /// </summary>
            [MFObjType(Required=true, AllowEmpty = false)]
            [DataMember]
            [JsonConfEditor(Label = "Object Type", HelpText = "Select the object type that allows Quick Send and Sign.")]
            public MFIdentifier DocuSign_Enabled_Type { get; set; }
        }
    }


    [DataContract]
    public class QuickSendAndSignConf
    {
        /// <summary>
        /// Off by default, so the button stays unavailable until this is switched on.
        /// </summary>
        [DataMember]
        [JsonConfEditor(DefaultValue = false, Label = "Enable Quick Send and Sign", HelpText = "If this is set to \"Yes\", documents can be sent for signing with the \"Send with DocuSign\" button.")]
        public bool DocuSign_Quick_Send_and_Sign_Enabled { get; set; }
        
        /// <summary>
        /// Both integration-account switches default to off. The fallback applies only to senders
        /// without a DocuSign account, while the forced switch covers every Quick Send.
        /// </summary>
        [DataMember]
        [JsonConfEditor(DefaultValue = false, Label = "Fallback to Integration Account for Quick Send and Sign", HelpText = "If this is set to \"Yes\" and when a sender that has no DocuSign account uses Quick Send and Sign, the document is sent for signing with the DocuSign Integration user account.")]
        public bool DocuSign_Default_Integration_Account_Sending_Enabled { get; set; }

        [DataMember]
        [JsonConfEditor(DefaultValue = false, Label = "Always use Integration Account for Quick Send and Sign", HelpText = "If this is set to \"Yes\", the document is always sent for signing with the DocuSign Integration user account when using Quick Send and Sign.")]
        public bool DocuSign_Force_Integration_Account_Sending { get; set; }

        /// <summary>
        /// The Security attribute lets only a system administrator change these visibility rules.
        /// The initializer supplies an object whose lists are empty and which requires edit
        /// permission.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Label = "Visibility of \"Send with DocuSign\" button", HelpText = "These settings specify when users can see and click the \"Send with DocuSign\" button to use Quick Send and Sign.")]
        [Security(ChangeBy = MFiles.VAF.Configuration.SecurityAttribute.UserLevel.SystemAdmin)]
        public QuickSendAndSignVisibilityConf QuickSendAndSignRestrictionPropConf = new QuickSendAndSignVisibilityConf();
    }
}
