/*
 * Decides whether a program, named by its executable path, may use the API, and keeps the lasting
 * answers as child elements of one XML root, each holding the path in a path attribute. IsTrusted
 * works under one lock: it reloads the file on every call, returns a stored answer when a path
 * matches, and otherwise asks the user through the service administrator. Only Trusted and
 * AlwaysUntrusted answers are written back. A No or Untrusted answer denies only this call, so
 * that program is asked about again the next time.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IBardCoreStructure.HighLevelLogic.GUI;

namespace IBardService.API
{
    /// <summary>
    /// Keeps the programs that the user trusts, or never trusts, in trustedApps.xml. Any other
    /// program is decided by asking the user; a Trusted or AlwaysUntrusted answer is kept.
    /// </summary>
    internal class TrustedApplicationsManager
    {
        private const string TrustedElement = "trusted";
        private const string AlwaysUntrustedElement = "alwaysUntrusted";
        private readonly string _filePath;
        private readonly IBardServiceAdministrator _serviceAdministrator;
        private readonly object _lock = new object();

        public TrustedApplicationsManager(string filePath, IBardServiceAdministrator serviceAdministrator)
        {
            _filePath = filePath;
            _serviceAdministrator = serviceAdministrator;
        }

        public bool IsTrusted(string executable, GuiProviderContext context)
        {
            // The lock is held while the user is asked, so a second caller waits and then finds
            // any answer that was stored by the first.
            lock (_lock)
            {
                // A missing file counts as an empty list, and the new root is written to disk only
                // when an answer is stored.
                XElement applications = File.Exists(_filePath) ? XElement.Load(_filePath) : new XElement("trustedApplications");
                // The match is an exact, case-sensitive string compare, and the first matching
                // element wins. An element without a path attribute gives null, so it never
                // matches a non-null executable.
                XElement known = applications.Elements().FirstOrDefault(e => (string)e.Attribute("path") == executable);
                if (known != null)
                {
                    // A matching element with any name other than trusted denies the program.
                    return known.Name == TrustedElement;
                }

                ApplicationTrustLevel answer = _serviceAdministrator.CanUseApi(executable, context);
                if (answer == ApplicationTrustLevel.Trusted || answer == ApplicationTrustLevel.AlwaysUntrusted)
                {
                    applications.Add(new XElement(answer == ApplicationTrustLevel.Trusted ? TrustedElement : AlwaysUntrustedElement,
                                                  new XAttribute("path", executable)));
                    applications.Save(_filePath);
                }
                return answer == ApplicationTrustLevel.Trusted;
            }
        }
    }
}
