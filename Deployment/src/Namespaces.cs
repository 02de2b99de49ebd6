// Namespaces that shipped files import without taking a type from them. An empty namespace declaration
// does not reach other assemblies, so each holds one internal marker type.
namespace Deployment.Common.IO { internal static class NamespaceAnchor { } }
namespace Deployment.Repository.ErrorHandling { internal static class NamespaceAnchor { } }
namespace Deployment.Repository.Factory.Local { internal static class NamespaceAnchor { } }
namespace Deployment.Repository.Package.Layout { internal static class NamespaceAnchor { } }
namespace Deployment.Repository.Setup.Layout { internal static class NamespaceAnchor { } }
namespace Deployment.Search.Setup.Model { internal static class NamespaceAnchor { } }
