/*
 * Seeds the assay demo by parsing two embedded JSON documents, each an "entities" array tagged by
 * eClass, and passing them in turn to one ServiceSaveEntities instance built from the four setup
 * arguments. Every entity carries status "Completed". The field entries follow a fixed split.
 * Parameter fields use storage ResultParameter and have inOrderForm true and inResultTemplate
 * false. Result fields use ResultValue and the reverse flags. For example, ActivityAssayHZY gets
 * pH and BatchNo as parameters and MaxActivity and HalfLife_S as results. Field names such as pH
 * and BatchNo appear under both methods, and the subjectID tells the two copies apart.
 */
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.Settings;
using Oblatec.Demo.DemoManager;
using Oblatec.Modules.DataUpload;
using Newtonsoft.Json.Linq;

namespace Oblatec.Demo.AssayDM
{
    /// <summary>
    /// Seeds the assay demo: three department request inboxes, then two assay methods with their
    /// parameter and result fields.
    /// </summary>
    public class DemoSetupAssayDM : IDemoSetup
    {
        /// <summary>
        /// Each inbox name is its departmentID plus "_Assay"; keep the two in step when adding
        /// departments.
        /// </summary>
        public const string JSON_REQUEST_INBOXES =
@"{
	""entities"": 
[
{
  ""eClass"": ""RequestInbox"",
  ""name"": ""D123_Assay"",
  ""departmentID"": ""D123"",
  ""description"": ""Biology Assay Dept"",
  ""status"": ""Completed"",
  ""type"": ""Inbox""
},
{
  ""eClass"": ""RequestInbox"",
  ""name"": ""D234_Assay"",
  ""departmentID"": ""D234"",
  ""description"": ""Pharmacology Assay Dept"",
  ""status"": ""Completed"",
  ""type"": ""Inbox""
},
{
  ""eClass"": ""RequestInbox"",
  ""name"": ""D345_Assay"",
  ""departmentID"": ""D345"",
  ""description"": ""Enzyme Assay Dept"",
  ""status"": ""Completed"",
  ""type"": ""Inbox""
}
]
}
";

        /// <summary>
        /// Each Method declares an idAlias, and its Fields refer to it as "#" plus the alias in
        /// subjectID. A Method must therefore come before the Fields that reference it, and each
        /// alias must be unique within this document.
        /// </summary>
        private const string JSON_METHODS =
@"{

	""entities"": 
[
{
  ""eClass"": ""Method"",
  ""idAlias"": ""methodID"",
  ""name"": ""ActivityAssayHZY"",
  ""status"": ""Completed"",
  ""stepType"": ""Assay"",
  ""type"": ""Activity"",
  ""resultSubjectClass"": ""Sample"",
  ""allowUnknownFields"": true,
  ""requireAllSubjectIDs"": false,
  ""allowNewSubjectIDs"": true
},
{
  ""eClass"": ""Field"",
  ""name"": ""pH"",
  ""status"": ""Completed"",
  ""type"": ""Parameter"",
  ""subjectID"": ""#methodID"",
  ""subjectClass"": ""Method"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultParameter"",
  ""dataType"": ""Decimal"",
  ""mustValidate"": false,
  ""isRequired"": true,
  ""labelRegex"": ""pH"",
  ""inOrderForm"": true,
  ""inResultTemplate"": false
},
{
  ""eClass"": ""Field"",
  ""name"": ""BatchNo"",
  ""status"": ""Completed"",
  ""type"": ""Parameter"",
  ""subjectID"": ""#methodID"",
  ""subjectClass"": ""Method"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultParameter"",
  ""dataType"": ""Text"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Batch.*"",
  ""inOrderForm"": true,
  ""inResultTemplate"": false
},
{
  ""eClass"": ""Field"",
  ""name"": ""MaxActivity"",
  ""status"": ""Completed"",
  ""type"": ""Result"",
  ""subjectID"": ""#methodID"",
  ""subjectClass"": ""Method"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultValue"",
  ""dataType"": ""Float"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Max Activity"",
  ""inOrderForm"": false,
  ""inResultTemplate"": true
},
{
  ""eClass"": ""Field"",
  ""name"": ""HalfLife_S"",
  ""status"": ""Completed"",
  ""type"": ""Result"",
  ""subjectID"": ""#methodID"",
  ""subjectClass"": ""Method"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultValue"",
  ""dataType"": ""Float"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Half Life (S)"",
  ""inOrderForm"": false,
  ""inResultTemplate"": true
},
{
  ""eClass"": ""Method"",
  ""idAlias"": ""methodID2"",
  ""name"": ""SolubilityAssay"",
  ""status"": ""Completed"",
  ""type"": ""Activity"",
  ""stepType"": ""Assay"",
  ""resultSubjectClass"": ""Sample"",
  ""allowUnknownFields"": true,
  ""requireAllSubjectIDs"": false,
  ""allowNewSubjectIDs"": true
},
{
  ""eClass"": ""Field"",
  ""name"": ""pH"",
  ""status"": ""Completed"",
  ""type"": ""Parameter"",
  ""subjectClass"": ""Method"",
  ""subjectID"": ""#methodID2"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultParameter"",
  ""dataType"": ""Decimal"",
  ""mustValidate"": false,
  ""isRequired"": true,
  ""labelRegex"": ""pH"",
  ""inOrderForm"": true,
  ""inResultTemplate"": false
},
{
  ""eClass"": ""Field"",
  ""name"": ""EtOH_Conc"",
  ""status"": ""Completed"",
  ""type"": ""Parameter"",
  ""subjectClass"": ""Method"",
  ""subjectID"": ""#methodID2"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultParameter"",
  ""dataType"": ""Decimal"",
  ""mustValidate"": false,
  ""isRequired"": true,
  ""labelRegex"": ""EtOH"",
  ""inOrderForm"": true,
  ""inResultTemplate"": false
},
{
  ""eClass"": ""Field"",
  ""name"": ""BatchNo"",
  ""status"": ""Completed"",
  ""type"": ""Parameter"",
  ""subjectClass"": ""Method"",
  ""subjectID"": ""#methodID2"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultParameter"",
  ""dataType"": ""Text"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Batch.*"",
  ""inOrderForm"": true,
  ""inResultTemplate"": false
},
{
  ""eClass"": ""Field"",
  ""name"": ""Solubility"",
  ""status"": ""Completed"",
  ""type"": ""Result"",
  ""subjectClass"": ""Method"",
  ""subjectID"": ""#methodID2"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultValue"",
  ""dataType"": ""Float"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Solubility"",
  ""inOrderForm"": false,
  ""inResultTemplate"": true
},
{
  ""eClass"": ""Field"",
  ""name"": ""Precipitate"",
  ""status"": ""Completed"",
  ""type"": ""Result"",
  ""subjectClass"": ""Method"",
  ""subjectID"": ""#methodID2"",
  ""appliesTo"": ""Sample"",
  ""storage"": ""ResultValue"",
  ""dataType"": ""Text"",
  ""mustValidate"": false,
  ""isRequired"": false,
  ""labelRegex"": ""Precipitate"",
  ""inOrderForm"": false,
  ""inResultTemplate"": true
}
]
}
";

        #region IDemoSetup implementation

        /// <summary>
        /// Implements the IDemoSetup entry point by passing dam, model, currentUserAccessor and
        /// settings unchanged into a single save service, which both Save calls reuse. The method
        /// returns nothing and catches nothing. It also makes no check of its own for existing
        /// data, so any outcome of running it twice depends entirely on ServiceSaveEntities. The
        /// inbox document declares no idAlias and no subjectID, so neither saved document refers to
        /// the other.
        /// </summary>
        public void InitializeDatabase(IDataAccessManager dam, Datamodel model, ICurrentUserAccessor currentUserAccessor,
            SettingsRepository settings)
        {
            // No user manager is passed in; saving relies only on the current user accessor.
            var saveService = new ServiceSaveEntities(dam, model, currentUserAccessor, settings, oblatecUserManager: null);
            // Inboxes are saved first, then methods, each in its own Save call from a freshly
            // parsed document.
            saveService.Save(JObject.Parse(JSON_REQUEST_INBOXES));
            // The "#methodID" and "#methodID2" references are aliases declared in this same
            // document, so each Method and all of its Fields must stay together in this one Save
            // call. Moving fields into a separate document would leave their subjectID pointing at
            // an alias declared elsewhere. A new method needs its own fresh alias, and every one
            // of its fields must repeat "#" plus that alias together with subjectClass "Method".
            saveService.Save(JObject.Parse(JSON_METHODS));
        }

        #endregion
    }
}
