/*
 * Maps command-line switches onto properties through the CommandLine parser's Option attributes.
 * The mode follows from which switches are set, and IsUpdate is derived from UpdateVersion rather
 * than parsed.
 */
using System;
using CommandLine;

namespace PrileRex.TDA.Update
{
    /// <summary>
    /// The command line: registration by portal code or by management server, update to a version, or uninstall.
    /// </summary>
    public class Options
    {
        [Option("code", HelpText = "Portal registration code to register this machine with.")]
        public string PortalRegistrationCode { get; set; }

        [Option("mgmt-uri", HelpText = "Management server URI to register with.")]
        public string MgmtServerUri { get; set; }

        [Option("access-key", HelpText = "Access key registration key for the management server.")]
        public string AccessKeyRegistrationKey { get; set; }

        [Option("update", HelpText = "Update the TDA package to this version.")]
        public Version UpdateVersion { get; set; }

        /// <summary>
        /// An update is requested exactly when --update was given. MainForm checks IsUninstall
        /// first, so with both switches set the window title reads uninstalling.
        /// </summary>
        public bool IsUpdate
        {
            get { return UpdateVersion != null; }
        }

        /// <summary>
        /// Without the switch this stays Guid.Empty, not null, and is still sent in the assignments
        /// request.
        /// </summary>
        [Option("release-key", HelpText = "Release key of the version to update to.")]
        public Guid ReleaseKey { get; set; }

        [Option("uninstall", HelpText = "Uninstall the TDA package.")]
        public bool IsUninstall { get; set; }

        [Option("silent", HelpText = "Run without a window and without questions.")]
        public bool IsSilent { get; set; }
    }
}
