// Namespaces that shipped files of this program import without taking a type from them.
namespace ELREVIA.Installer.Api { }
