/*
 * Stand-in for the application framework: namespaces the application imports whose members it
 * does not call. Each holds one marker so that the imports resolve.
 */
namespace MFiles.VAF.Configuration.JsonAdaptor { public static class JsonAdaptorNamespace { } }
namespace MFiles.VAF.Configuration.Logging { public static class LoggingNamespace { } }
namespace MFiles.VAF.Configuration.Logic { public static class LogicNamespace { } }
namespace MFiles.VAF.Common.Logging { public static class CommonLoggingNamespace { } }
namespace MFiles.VAF.Common.Licensing { public static class LicensingNamespace { } }
namespace MFiles.VAF.Configuration.JsonEditor { public static class JsonEditorNamespace { } }
