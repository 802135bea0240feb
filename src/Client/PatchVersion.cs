/*
 * Defines the shape of the version-check JSON: a list of entries, each with a version plus file,
 * download, checksum, target and executable details.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telbenix.Client
{
    public class PatchVersion
    {
        public string version;
        public string fileName;
        public string url;
        public string checkSum;
        public string targetPath;
        public string exeFileName;
    }
    
    public class PatchVersions
    {
        /// <summary>
        /// The list is initialized so that a JSON body without a versions field still gives an
        /// empty, sortable list.
        /// </summary>
        public List<PatchVersion> versions = new();
    }
}
