// Stand-in for the platform's LocalContentManager (Velneto.RetailPlatform.LocalContentManager): imports, exports and deletes content packages.
using System;
using System.Collections.Generic;

namespace Velneto.RetailPlatform.LocalContentManager
{
    /// <summary>
    /// Progress of a content package job.
    /// </summary>
    public class LCMProgressEventArgs : EventArgs
    {
        public LCMProgressEventArgs(string currentOperation, double currentProgressValue)
        {
            CurrentOperation = currentOperation;
            CurrentProgressValue = currentProgressValue;
        }

        /// <summary>
        /// What the manager is doing now.
        /// </summary>
        public string CurrentOperation { get; }

        /// <summary>
        /// Percentage done, 0 to 100.
        /// </summary>
        public double CurrentProgressValue { get; }
    }

    /// <summary>
    /// Moves content (database rows and asset files) between the DLX database and asset store and
    /// a content package folder.
    /// </summary>
    public class LocalContentManager
    {
        /// <summary>
        /// Folder of the package to install.
        /// </summary>
        public string InstallPath { get; set; }

        /// <summary>
        /// Name of the package medium inside InstallPath.
        /// </summary>
        public string InstallMediaName { get; set; }

        /// <summary>
        /// Whether content already in the database is replaced by the package's version.
        /// </summary>
        public bool UpdateContentIsSelected { get; set; }

        /// <summary>
        /// Whether the package is a vendor package.
        /// </summary>
        public bool InstallVendorPackage { get; set; }

        /// <summary>
        /// Ids of the content the last Install put into the database.
        /// </summary>
        public List<string> InstalledContentInfoIdentifiers { get; private set; } = new List<string>();

        public event EventHandler<LCMProgressEventArgs> CurrentProgress;

        private void ReportProgress(string operation, double percent)
        {
            CurrentProgress?.Invoke(this, new LCMProgressEventArgs(operation, percent));
        }

        #region Pending: needs the DLX database stand-in

        /// <summary>
        /// Installs the package at InstallPath/InstallMediaName into the database and asset store.
        /// </summary>
        /// <param name="contentIds">Content to install; null installs the whole package.</param>
        public void Install(List<string> contentIds)
        {
            throw new NotImplementedException("LocalContentManager.Install: stand-in pending");
        }

        /// <summary>
        /// Writes the given content's rows into the package database at mdbPath (a copy of the empty package database).
        /// </summary>
        public void BackupData(string mdbPath, List<string> contentIds)
        {
            throw new NotImplementedException("LocalContentManager.BackupData: stand-in pending");
        }

        /// <summary>
        /// Copies the given content's asset files into the package folder exportPath.
        /// </summary>
        public void BackupAssets(string exportPath, List<string> contentIds)
        {
            throw new NotImplementedException("LocalContentManager.BackupAssets: stand-in pending");
        }

        /// <summary>
        /// Removes the given content's rows and asset files.
        /// </summary>
        public void DeleteContent(string[] contentIds)
        {
            throw new NotImplementedException("LocalContentManager.DeleteContent: stand-in pending");
        }

        #endregion
    }
}
