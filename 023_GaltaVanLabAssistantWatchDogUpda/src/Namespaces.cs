// The updater's status window and version checker (001 src/WatchDog/Updater) import this namespace
// but use none of its classes; the declaration lets the using directives compile.
namespace GaltaVan.LabAssistant.Disk
{
}
