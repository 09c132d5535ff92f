/*
 * Loads the product's localised strings from an embedded XML resource into the shared table
 * inherited from LocalisedStringTable.
 */
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.Common;
using Infrastructure.SubstrateModel;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    public class StringTable : LocalisedStringTable
    {
        public static ILogging Logging { get; set; }

        public static void Initialise()
        {
            _StringTable.LoadXML(global::UX.InteractionModel.Desktop.Properties.Resources.SyncDrive, ApplicationUtilities.AssemblyPublisherRoot());
        }
    }

}
