/*
 * Holds compile-time constants shared across the application: a default drive letter, a folder
 * name, icon file names and index, a volume name, command-line parameter names and several file
 * names. Because every value is const, C# copies it into any assembly that uses it at compile
 * time, so changing one requires those assemblies to be rebuilt.
 */
using System;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class ApplicationConstants
    {
        public const Char DEFAULT_DRIVE_LETTER = 'V';
        public const String FOLDER_NAME        = "Drive";
        public const String ICON_DLL_64        = "UX.InteractionModel.ShellExt64.dll";
        public const String ICON_DLL_32        = "UX.InteractionModel.ShellExt32.dll";
        public const Int32  ICON_INDEX         = 0;
        public const String VOLUME_NAME        = "JalvaRia";

        public const String PARAM_NAME_DEVELOPMENT = "development";
        public const String PARAM_NAME_CONFIG_FILE = "config";
        public const String PARAM_NAME_OPCO = "opco";

        public const String CONFIG_FILE_NAME   = "config.xml";
        public const String CARRIER_FILE_NAME  = "carriers";
        public const String UPDATE_FILE_NAME   = "appupdate.xml";
        public const String SIDELOAD_FILE_NAME = "config.sideload";
        /// <summary>
        /// ApplicationUpdateManager appends this name directly to PathManager.GetFolderRootPath(),
        /// with no separator. It uses that path both to delete a leftover file and as the download
        /// target.
        /// </summary>
        public const String TEMP_INSTALL_FILE  = "SDAPPUP.exe";
        public const String CrashReport        = "CrashReport.txt";
        
    } /* ApplicationConstants */

} /* namespace JalvaRia.SyncDrive.Application.TaskModel */
