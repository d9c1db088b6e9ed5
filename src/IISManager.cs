/*
 * Static helpers that an installer calls to manage IIS sites, bindings, application pools and SSL
 * certificates on the local machine, using Microsoft.Web.Administration and the LocalMachine
 * certificate stores. Most public methods take one semicolon-separated argument string and split
 * it into a fixed set of fields. They then look up the site or pool by name on a new
 * ServerManager, change it and call CommitChanges, reporting the outcome as an int code, a bool or
 * a status string. Certificate lookups search the Personal store and then the WebHosting store:
 * AddWebsiteBinding resolves a thumbprint through FindCertificate, and SelectCertificateFromStore
 * builds its dialog list from GetCertificateList on a separate STA thread started by
 * StaThreadWrapper. The getters return strings in the same layout their matching setters accept,
 * and SetAppPoolIdentitySettings confirms its change by rereading it through
 * ValidateAppPoolIdentitySettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.Administration;
using System.Security.Cryptography.X509Certificates;
using InstallerUtilities.Localization;
using System.IO;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Threading;
using System.Security.Principal;
using System.Security.AccessControl;

namespace InstallerUtilities
{
    /// <summary>
    /// Holds no fields: each method opens its own ServerManager or X509Store, so nothing carries
    /// over between calls except what a method has committed to the IIS configuration or added to a
    /// certificate store.
    /// </summary>
    public static class IISManager
    {
        /// <summary>
        /// Search if the specified certificate is in the local machine's Personal and WebHosting certificate store
        /// </summary>
        /// <param name="thumbprint">Certificate Thumbprint</param>
        /// <returns>X509Certificate2 object if certificate is found in either store; otherwise, returns null</returns>
        private static (X509Certificate2, string) FindCertificate(string thumbprint)
        {
            Logging.UpdateLogFile("FindCertificate");
            Logging.UpdateLogFile("  Thumbprint: " + thumbprint);

            // Stays null if opening the Personal store throws; the final check treats that the
            // same as finding no match.
            X509Certificate2Collection certs = null;
            string storeName = string.Empty;

            try
            {
                Logging.UpdateLogFile("Searching 'Personal' store on local machine...");
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    // Assigned before Open so the returned name belongs to the store that produced
                    // the match. A StoreName.My store reports its name as "My", and that is the
                    // value a binding's CertificateStoreName later receives.
                    storeName = store.Name;
                    store.Open(OpenFlags.OpenExistingOnly);
                    // Every certificate in the store is written to the log before the search, so a
                    // failed lookup can be compared with what the store actually holds.
                    foreach (var cert in store.Certificates)
                    {
                        Logging.UpdateLogFile("Thumbprint: " + cert.Thumbprint + " Certificate: " + cert.Subject);
                    }
                    // validOnly is false, so expired or untrusted certificates still match the
                    // thumbprint.
                    certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                }

                // WebHosting is searched only when Personal had no match, so a certificate present
                // in both stores resolves to Personal.
                if (certs.Count == 0)
                {
                    Logging.UpdateLogFile("Searching 'WebHosting' store on local machine...");
                    using (X509Store store = new X509Store("WebHosting", StoreLocation.LocalMachine))
                    {
                        storeName = store.Name;
                        store.Open(OpenFlags.OpenExistingOnly);
                        foreach (var cert in store.Certificates)
                        {
                            Logging.UpdateLogFile("Thumbprint: " + cert.Thumbprint + " Certificate: " + cert.Subject);
                        }
                        certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Store failures are logged and swallowed. If opening WebHosting fails after an
                // empty Personal search, certs still holds that empty collection, storeName
                // already reads "WebHosting", and the method returns no certificate.
                Logging.UpdateLogFile("Error searching for certificate: " + Windows.GetExceptionMessages(ex));
            }

            if (certs == null || certs.Count == 0)
            {
                Logging.UpdateLogFile("Certificate not found");
                return (null, string.Empty);
            }

            Logging.UpdateLogFile("Certificate found!");
            // Returns the first match together with the name of the store it came from, which
            // AddWebsiteBinding copies into the new binding.
            return (certs[0], storeName);
        }

        /// <summary>
        /// Gets the list of valid (non-expired) SSL certificates from the specified certificate store
        /// </summary>
        /// <param name="store">The certificate store to get certificates from</param>
        /// <returns>List of valid certificates from the store</returns>
        private static List<CertificateInfo> GetCertificateList(X509Store store)
        {
            Logging.UpdateLogFile("GetCertificateList()");
            // Results accumulate here; if the store fails partway through, the certificates added
            // before the failure are still returned.
            var certs = new List<CertificateInfo>();
            try
            {
                Logging.UpdateLogFile("Opening store: '" + store.Name + "'");
                // Opens the store the caller passed in; the caller owns it and disposes it through
                // its own using block.
                store.Open(OpenFlags.OpenExistingOnly);

                Logging.UpdateLogFile($"Certificates: {store.Certificates.Count}");
                foreach (var cert in store.Certificates)
                {
                    Logging.UpdateLogFile("Analyzing certificate: " + cert.SubjectName.Name);
                    // Only certificates whose NotAfter still lies in the future are offered. The
                    // comparison is against local time, so a certificate whose expiry moment today
                    // has already passed is excluded.
                    if (cert.NotAfter > DateTime.Now)
                    {
                        Logging.UpdateLogFile("Valid certificate: " + cert.SubjectName.Name);
                        var subject = cert.SubjectName.Name?.Split(',');
                        // The store's internal name "My" is shown as "Personal" (compared after
                        // ToLower), and the expiry date is formatted as yyyy-MM-dd. The thumbprint
                        // is carried along so a selection in the dialog maps back to one
                        // certificate.
                        certs.Add(new CertificateInfo
                        {
                            Subject = subject?.FirstOrDefault()?.Replace("CN=", null),
                            FriendlyName = cert.FriendlyName,
                            DateExpires = cert.NotAfter.ToString("yyyy-MM-dd"),
                            StoreName = (store.Name.ToLower() == "my") ? "Personal" : store.Name,
                            Thumbprint = cert.Thumbprint
                        });
                    }
                    else
                    {
                        Logging.UpdateLogFile($"Excluded certificate: Expired ({cert.NotAfter})");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile("Unable to get certificates from store " + store.Name + ": " + Windows.GetExceptionMessages(ex));
            }

            Logging.UpdateLogFile($"Valid certificates found: {certs.Count}");
            return certs;
        }

        /// <summary>
        /// Calls the specified action in a enclosing STAThread wrapper. Some methods that allow the 
        /// application to 'work' with other Windows GUI elements cannot work 'on top' of MTA threads.
        /// </summary>
        /// <param name="action">The method to call from within the Single Thread Apartment thread</param>
        private static void StaThreadWrapper(Action action)
        {
            // The new thread runs the action and then the dispatcher. Nothing here waits for it,
            // so this method returns as soon as the thread starts, and the caller must synchronise
            // on its own, as SelectCertificateFromStore does with a ManualResetEvent.
            var t = new Thread(o =>
            {
                Logging.UpdateLogFile("Configuring STAThread action...");
                action();
                // The action has already run its own dialog loop: the dispatcher only drains what
                // is left queued, then shuts down so the thread ends.
                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                Dispatcher.Run();
            });
            // The apartment state must be set before Start, because a thread's apartment cannot be
            // changed once it is running.
            t.SetApartmentState(ApartmentState.STA);
            Logging.UpdateLogFile("Starting STAThread...");
            t.Start();
        }

        /// <summary>
        /// Shows a dialog for selecting a certificate from the certificate stores on the local machine
        /// </summary>
        /// <returns>Thumbprint of selected certificate; otherwise, empty string</returns>
        public static string SelectCertificateFromStore()
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("SelectCertificateFromStore");
            // Written by the lambda on the STA thread and read here only after syncEvent has been
            // signalled, so this method returns the value the dialog produced.
            string ret = string.Empty;
            // Starts unsignalled; the STA thread sets it as its last step, which lets this method
            // block until the dialog work is finished.
            ManualResetEvent syncEvent = new ManualResetEvent(false);

            try
            {
                Logging.UpdateLogFile("Setting up STAThread wrapper...");
                StaThreadWrapper(() =>
                {
                    Logging.UpdateLogFile("Creating certificate dialog...");
                    // This inner try keeps a failure while building or showing the dialog from
                    // skipping syncEvent.Set, so the waiting caller is still released and receives
                    // an empty thumbprint.
                    try
                    {
                        Logging.UpdateLogFile("Initializing dialog...");
                        SelectCertificate selectCert = new SelectCertificate();
                        // Personal certificates are listed first, then WebHosting ones. Each store
                        // is disposed as soon as its list is read, because the dialog only needs
                        // the CertificateInfo copies.
                        var certs = new List<CertificateInfo>();

                        Logging.UpdateLogFile("Getting certificates from Personal store...");
                        using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                        {
                            certs.AddRange(GetCertificateList(store));
                        }

                        Logging.UpdateLogFile("Getting certificates from Web Hosting store...");
                        using (var store = new X509Store("WebHosting", StoreLocation.LocalMachine))
                        {
                            certs.AddRange(GetCertificateList(store));
                        }

                        Logging.UpdateLogFile("Showing certificates dialog...");
                        selectCert.Certificates = new ObservableCollection<CertificateInfo>(certs);
                        // ShowDialog blocks this STA thread until the dialog closes; when no
                        // certificate was chosen, SelectedCertificate is null and ret stays empty.
                        selectCert.ShowDialog();
                        if (selectCert.SelectedCertificate != null)
                        {
                            Logging.UpdateLogFile("Getting selected certificate's thumbprint...");
                            ret = selectCert.SelectedCertificate.Thumbprint;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile("Error selecting certificate to use: " + Windows.GetExceptionMessages(ex));
                    }
                    Logging.UpdateLogFile("Thumbprint: " + ret);
                    syncEvent.Set();
                });
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile("Error with STAThread: " + Windows.GetExceptionMessages(ex));
            }
            // Blocks the calling thread until the STA thread has finished with the dialog and set
            // the event.
            syncEvent.WaitOne();
            Logging.UpdateLogFile("Returning certificate thumbprint: " + ret);
            return ret;
        }


        /// <summary>
        /// Imports a .pfx SSL certificate into the local machine's certificate store
        /// </summary>
        /// <param name="customActionData">@Path to .pfx file;Password; certificate store name</param>
        /// <returns></returns>
        public static int ImportCertificateFromFile(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("ImportCertificateFromFile");
            // Exactly three fields are expected, so a path or password that contains a semicolon
            // produces more fields and is rejected with 0. Return codes are 0 for bad arguments, 1
            // for a successful import, -1 when the file does not exist and -100 when loading or
            // adding the certificate fails.
            var optionVals = customActionData.Split(';');
            if (optionVals.Length != 3)
            {
                Logging.UpdateLogFile("Invalid arguments - aborting...");
                return 0;
            }

            // Each backslash is doubled before the path is used, so C:\certs\site.pfx becomes
            // C:\\certs\\site.pfx; the doubled form is what File.Exists and the certificate
            // constructor receive.
            string certFile = optionVals[0].Replace("\\", "\\\\");
            string password = optionVals[1];
            string storeName = optionVals[2];

            Logging.UpdateLogFile(" certFile: '" + certFile + "'");
            Logging.UpdateLogFile(" Password: '*************'");
            Logging.UpdateLogFile(" storeName: '" + storeName + "'");

            // Empty fields are checked after the split, so ";pw;My" passes the field count of
            // three but still returns 0.
            if (string.IsNullOrEmpty(certFile) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storeName))
            {
                Logging.UpdateLogFile("Invalid arguments - aborting...");
                return 0;
            }

            if (System.IO.File.Exists(certFile))
            {
                try
                {
                    using (X509Store store = new X509Store(storeName, StoreLocation.LocalMachine))
                    {
                        Logging.UpdateLogFile("Opening store...");
                        // ReadWrite access is needed for Add. Unlike the searches in this class,
                        // OpenExistingOnly is not passed here.
                        store.Open(OpenFlags.ReadWrite);
                        Logging.UpdateLogFile($"Certificates already in store: {store.Certificates.Count}");
                        Logging.UpdateLogFile("Reading certificate file...");
                        // MachineKeySet places the private key in the machine key store instead of
                        // the current user's. PersistKeySet keeps that key instead of deleting it
                        // when the certificate object is released.
                        var c = new X509Certificate2(certFile, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                        Logging.UpdateLogFile("Adding certificate to store...");
                        store.Add(c);
                        // The counts logged before and after Add show whether the store actually
                        // grew.
                        Logging.UpdateLogFile($"Certificates now in store: {store.Certificates.Count}");
                        Logging.UpdateLogFile("Imported certificate thumbprint: " + c.Thumbprint);
                        // Returning from inside the using block still disposes the store.
                        return 1;
                    }
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Error importing SSL certificate into local machine's store: " + Windows.GetExceptionMessages(ex));
                    return -100;
                }
            }

            // Reached only when the certificate file is not found; errors during the import
            // already returned -100.
            return -1;
        }

        /// <summary>
        /// Gets the thumbprint for an SSL certificate (.pfx) file
        /// </summary>
        /// <param name="certFile">Fully qualified path for the SSL certificate file (*.pfx)</param>
        /// <param name="password">Password for the SSL certificate file</param>
        /// <returns>Thumbprint if able to locate and interpret the file; otherwise, empty string</returns>
        public static string GetThumbprintFromCertificateFile(string certFile, string password)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("GetThumbprintFromCertificateFile");
            // Doubles backslashes in the same way as ImportCertificateFromFile, so both methods
            // check and load the same form of a given path.
            certFile = certFile.Replace("\\", "\\\\");
            Logging.UpdateLogFile(" certFile: '" + certFile + "'");
            Logging.UpdateLogFile(" Password: '*************'");

            if (System.IO.File.Exists(certFile))
            {
                try
                {
                    Logging.UpdateLogFile("Reading certificate file...");
                    // Loaded with default key storage flags only to read the thumbprint; nothing
                    // is added to any store. A wrong password or an unreadable file throws here
                    // and is logged.
                    var c = new X509Certificate2(certFile, password);
                    if (c != null)
                    {
                        Logging.UpdateLogFile("Returning certificate thumbprint: " + c.Thumbprint);
                        return c.Thumbprint;
                    }

                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Error getting SSL certificate thumbprint: " + Windows.GetExceptionMessages(ex));
                }
            }
            // An empty string covers both a missing file and a load failure, so callers cannot
            // tell the two apart.
            return string.Empty;
        }

        /// <summary>
        /// Sets the website's 'Require SSL' setting
        /// </summary>
        /// <param name="customActionData">"Website Name;True/False"</param>
        /// <returns></returns>
        public static int SetWebsiteRequireSsl(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("SetWebsiteRequireSSL");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            // Two fields are expected: the site name and the flag. Return codes are 0 for bad
            // arguments, 1 for success, -1 when the site is not found and -100 for an error while
            // changing configuration.
            var optionVals = customActionData.Split(';');
            if (optionVals.Length != 2)
            {
                Logging.UpdateLogFile("Invalid arguments - aborting...");
                return 0;
            }

            string siteName = optionVals[0];
            // Only "true", in any casing, enables the requirement; "yes", "1" or a typo all count
            // as false and clear it.
            bool requireSsl = optionVals[1].ToLower().Equals("true");

            Logging.UpdateLogFile(" Website Name: '" + siteName + "'");
            Logging.UpdateLogFile($" Require SSL : '{requireSsl}'");

            int retVal = 1;
            ServerManager serverManager = new ServerManager();
            // Site names are compared with ==, so the match is exact and case-sensitive.
            var site = serverManager.Sites.FirstOrDefault(s => s.Name == siteName);
            if (site != null)
            {
                try
                {
                    Logging.UpdateLogFile("Getting configuration file...");
                    Configuration config = serverManager.GetApplicationHostConfiguration();
                    Logging.UpdateLogFile("Getting section 'access'...");
                    // Reads the access section as it applies at the site's location path in the
                    // application host configuration, so the change is written as a setting for
                    // that site only.
                    ConfigurationSection accessSection = config.GetSection("system.webServer/security/access", site.Name);
                    Logging.UpdateLogFile("Setting sslFlags attribute...");
                    // Replaces the whole sslFlags value. "Ssl" requires HTTPS, and "None" clears
                    // the attribute, including any client-certificate flags that were set there
                    // before.
                    accessSection.SetAttributeValue("sslFlags", requireSsl ? "Ssl" : "None");
                    Logging.UpdateLogFile("Committing changes...");
                    // Nothing reaches the configuration until this commit, so an exception thrown
                    // before it leaves IIS unchanged.
                    serverManager.CommitChanges();
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Error setting Require SSL: " + Windows.GetExceptionMessages(ex));
                    retVal = -100;
                }
            }
            else
            {
                Logging.UpdateLogFile("Unable to locate website!");
                retVal = -1;
            }
            return retVal;
        }

        /// <summary>
        /// Adds a binding to an existing website
        /// </summary>
        /// <param name="customActionData">Website Name;IP (* for All Unassigned);Port;Host Header;Protocol (http|https);Certificate thumbprint</param>
        /// <returns></returns>
        public static int AddWebsiteBinding(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("AddWebsiteBinding");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            var optionVals = customActionData.Split(';');
            if (optionVals.Length != 6)
            {
                Logging.UpdateLogFile("Invalid arguments - aborting...");
                return 0;
            }

            var siteName = optionVals[0];
            var ip = optionVals[1];
            var port = optionVals[2];
            var hostHeader = optionVals[3];
            // Lowercased but not checked against a list, so any protocol name is passed on to IIS.
            var protocol = optionVals[4].ToLower();
            var certThumbprint = optionVals[5];

            Logging.UpdateLogFile(" Website Name: '" + siteName + "'");
            Logging.UpdateLogFile(" IP Address : '" + ip + "'");
            Logging.UpdateLogFile(" Port: '" + port + "'");
            Logging.UpdateLogFile(" Host Header: '" + hostHeader + "'");
            Logging.UpdateLogFile(" Protocol: '" + protocol + "'");
            Logging.UpdateLogFile(" Certificate thumbprint: '" + certThumbprint + "'");

            int retVal = 1;
            ServerManager serverManager = new ServerManager();
            var site = serverManager.Sites.FirstOrDefault(s => s.Name == siteName);
            if (site != null)
            {
                try
                {
                    // The element is created from the site's binding collection but joins it only
                    // at Add below, after any certificate has been attached.
                    var newBinding = site.Bindings.CreateElement("binding");

                    newBinding.Protocol = protocol;
                    newBinding.BindingInformation = ip + ":" + port + ":" + hostHeader;

                    // An empty thumbprint adds the binding with no certificate, which is the
                    // normal case for an http binding.
                    if (!string.IsNullOrEmpty(certThumbprint))
                    {
                        Logging.UpdateLogFile("Locating certificate...");
                        var (cert, certStoreName) = FindCertificate(certThumbprint);

                        if (cert != null)
                        {
                            Logging.UpdateLogFile($"Certificate found - Subject: {cert.Subject} Store name: {certStoreName}" +
                                $" Thumbprint: {cert.Thumbprint}");
                            // The binding receives the certificate's hash bytes and the store name
                            // reported by FindCertificate ("My" or "WebHosting"); together they
                            // tell IIS which certificate to use.
                            newBinding.CertificateHash = cert.GetCertHash();
                            newBinding.CertificateStoreName = certStoreName;
                            Logging.UpdateLogFile("Certificate added to binding");
                        }
                        else
                        {
                            // A missing certificate does not count as an error: the binding is
                            // still added without one, and the method can still return 1.
                            Logging.UpdateLogFile("Unable to locate certificate from thumbprint - certificate will need to be associated with binding manually");
                        }
                    }

                    Logging.UpdateLogFile("Adding binding: " + newBinding.BindingInformation + " Protocol: " + newBinding.Protocol);
                    site.Bindings.Add(newBinding);
                    Logging.UpdateLogFile("Committing changes...");
                    serverManager.CommitChanges();
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Error adding binding to website: " + Windows.GetExceptionMessages(ex));
                    retVal = -100;
                }
            }
            else
            {
                Logging.UpdateLogFile("Unable to locate website!");
                retVal = -1;
            }
            // Only negative codes show a localized message naming the site; argument errors
            // returned 0 earlier without any message.
            if (retVal < 0)
            {
                Windows.ShowMessage(L.Instance.__("KEY_MSG_ISSUE_ADDING_BINDING", siteName), null);
            }
            return retVal;
        }


        /// <summary>
        /// Removes bindings from an existing website
        /// </summary>
        /// <param name="customActionData">Website Name;Protocol (http|https)</param>
        /// <returns></returns>
        public static int RemoveWebsiteBindings(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("RemoveWebsiteBindings");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            // Two fields are expected: the site name and the protocol. Return codes are 0 for bad
            // arguments or an unknown protocol, 1 for success (including when nothing matched), -1
            // when the site is not found and -100 for an error during removal.
            var optionVals = customActionData.Split(';');
            if (optionVals.Length != 2)
            {
                Logging.UpdateLogFile("Invalid arguments - aborting...");
                return 0;
            }

            var siteName = optionVals[0];
            var protocol = optionVals[1].ToLower();

            // Only http and https are accepted. The check runs after lowercasing, so "HTTPS" is
            // valid.
            if (!protocol.Equals("http") && !protocol.Equals("https"))
            {
                Logging.UpdateLogFile("Invalid value for protocol - aborting...");
                return 0;
            }

            Logging.UpdateLogFile(" Website Name: '" + siteName + "'");
            Logging.UpdateLogFile(" Protocol: '" + protocol + "'");

            int retVal = 1;
            ServerManager serverManager = new ServerManager();
            var site = serverManager.Sites.FirstOrDefault(s => s.Name == siteName);
            if (site != null)
            {
                // Matching bindings are collected first and removed in a second loop, because
                // removing them from site.Bindings while enumerating it would change the
                // collection being iterated.
                var bindings = new List<Binding>();
                foreach (var binding in site.Bindings)
                {
                    if (binding.Protocol.Equals(protocol, StringComparison.InvariantCultureIgnoreCase))
                    {
                        bindings.Add(binding);
                    }
                }
                Logging.UpdateLogFile($"Bindings found: {bindings.Count}");

                // When no binding matches, nothing is committed and the result stays 1.
                if (bindings.Count > 0)
                {
                    try
                    {
                        foreach (var binding in bindings)
                        {
                            Logging.UpdateLogFile("Removing binding: " + binding.BindingInformation);
                            // Removals change only the in-memory configuration. The single
                            // CommitChanges after the loop writes them all together, so an
                            // exception before it leaves the site's bindings as they were.
                            site.Bindings.Remove(binding);
                        }
                        Logging.UpdateLogFile("Committing changes...");
                        serverManager.CommitChanges();
                    }
                    catch (Exception ex)
                    {
                        Logging.UpdateLogFile("Error removing bindings from website: " + Windows.GetExceptionMessages(ex));
                        retVal = -100;
                    }
                }
            }
            else
            {
                Logging.UpdateLogFile("Unable to locate website!");
                retVal = -1;
            }
            return retVal;
        }


        /// <summary>
        /// Determines if a website has an https binding
        /// </summary>
        /// <param name="customActionData">Website Name</param>
        /// <returns>0 if not secure; 1 if secure; -1 if website not found</returns>
        public static int IsWebsiteSecure(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("IsWebsiteSecure");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            // The whole argument is the site name; it is not split on semicolons.
            var siteName = customActionData;
            Logging.UpdateLogFile(" Website Name: '" + siteName + "'");

            int bindingExists = 0;
            ServerManager serverManager = new ServerManager();
            var site = serverManager.Sites.FirstOrDefault(s => s.Name == siteName);
            if (site != null)
            {
                // The loop stops at the first https binding, compared ignoring case. A site with
                // no https binding, or with no bindings at all, reports 0.
                foreach (var binding in site.Bindings)
                {
                    if (binding.Protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                    {
                        bindingExists = 1;
                        break;
                    }
                }
                Logging.UpdateLogFile($"Secure: {bindingExists}");
            }
            else
            {
                Logging.UpdateLogFile("Unable to locate website!");
                bindingExists = -1;
            }
            return bindingExists;
        }

        /// <summary>
        /// Sets an application pool's Enable32BitApplications settings
        /// </summary>
        /// <param name="customActionData">Application pool name;Enable32BitApplications Value (true | false)</param>
        /// <returns>1 if success; 0 if error occurred</returns>
        public static int SetAppPoolEnable32BitApplications(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("Setting application pool Enable32bitApplications value...");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            var optionVals = customActionData.Split(';');
            if (optionVals.Length != 2)
            {
                Logging.UpdateLogFile("Invalid arguments - aborting...");
                return 0;
            }

            var appPoolName = optionVals[0];

            // Boolean.TryParse accepts only "true" or "false", ignoring case and surrounding
            // whitespace. Anything else returns 0, the same code as a missing pool, so callers
            // cannot tell the two failures apart.
            if (!Boolean.TryParse(optionVals[1], out bool setting))
            {
                Logging.UpdateLogFile("Unable to interpret setting value - aborting");
                return 0;
            }

            Logging.UpdateLogFile($"App Pool Name: '{appPoolName}'");
            Logging.UpdateLogFile($"Value: '{setting}'");

            var serverManager = new ServerManager();
            foreach (var appPool in serverManager.ApplicationPools)
            {
                // Pool names are compared exactly, including case. The first match is changed and
                // committed, and the method returns at once.
                if (appPool.Name.Equals(appPoolName))
                {
                    Logging.UpdateLogFile("Application pool found - setting value...");
                    appPool.Enable32BitAppOnWin64 = setting;

                    Logging.UpdateLogFile("Committing changes...");
                    // There is no try block here, so a commit failure propagates to the caller
                    // instead of returning 0.
                    serverManager.CommitChanges();

                    Logging.UpdateLogFile("Application pool setting changed");
                    return 1;
                }
            }

            Logging.UpdateLogFile("Unable to locate application pool");
            return 0;
        }

        /// <summary>
        /// Stops a website if it is not already stopped
        /// </summary>
        /// <param name="customActionData">Website Name</param>
        /// <returns></returns>
        public static string StopWebSite(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("Stopping web site...");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            // The method returns "Success", "Web site not found", or "ERROR: " followed by the
            // exception messages. The same text is written to the update log as the result line.
            string result = "Success";
            string siteName = customActionData;
            Logging.UpdateLogFile("Web site: " + siteName);

            UpdateLogFile.WriteToUpdateLogFile($"Action: Stopping web site: {siteName}", true);
            try
            {
                ServerManager serverManager = new ServerManager();
                Logging.UpdateLogFile("Locating web site...");
                // The Sites indexer looks the site up by name and yields null when none matches,
                // which selects the not-found branch.
                var site = serverManager.Sites[siteName];
                if (site != null)
                {
                    // Stop is called only for a site that is not already Stopped, and only in that
                    // case does the method pause three seconds before returning.
                    if (site.State != ObjectState.Stopped)
                    {
                        Logging.UpdateLogFile("Web site found - stopping...");
                        site.Stop();
                        Thread.Sleep(3000);
                    }
                    else
                    {
                        Logging.UpdateLogFile("Web site found - already stopped");
                    }
                }
                else
                {
                    Logging.UpdateLogFile("Unable to find web site!");
                    result = "Web site not found";
                }
            }
            catch (Exception ex)
            {
                string err = $"Error: {Windows.GetExceptionMessages(ex)}";
                // The inner exception's message is appended to the log line only; the returned
                // string carries just the text from GetExceptionMessages.
                if (ex.InnerException != null)
                {
                    err += $" ({ex.InnerException.Message})";
                }
                Logging.UpdateLogFile(err);
                result = $"ERROR: {Windows.GetExceptionMessages(ex)}";
            }
            UpdateLogFile.WriteToUpdateLogFile($"Result: {result}", false);
            return result;
        }

        /// <summary>
        /// Starts a website if it is not already started
        /// </summary>
        /// <param name="customActionData">Website Name</param>
        /// <returns></returns>
        public static string StartWebSite(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("Starting web site...");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            // Uses the same result strings and logging pattern as StopWebSite.
            string result = "Success";
            string siteName = customActionData;
            Logging.UpdateLogFile("Web site: " + siteName);

            UpdateLogFile.WriteToUpdateLogFile($"Action: Starting web site: {siteName}", true);
            try
            {
                ServerManager serverManager = new ServerManager();
                Logging.UpdateLogFile("Locating web site...");
                var site = serverManager.Sites[siteName];
                if (site != null)
                {
                    // Any state other than Started, including Stopping or Starting, leads to a
                    // Start call. Unlike StopWebSite, there is no pause afterwards.
                    if (site.State != ObjectState.Started)
                    {
                        Logging.UpdateLogFile("Web site found - starting...");
                        site.Start();
                    }
                    else
                    {
                        Logging.UpdateLogFile("Web site found - already started");
                    }
                }
                else
                {
                    Logging.UpdateLogFile("Unable to find web site!");
                    result = "Web site not found";
                }
            }
            catch (Exception ex)
            {
                string err = $"Error: {Windows.GetExceptionMessages(ex)}";
                if (ex.InnerException != null)
                {
                    err += $" ({ex.InnerException.Message})";
                }
                Logging.UpdateLogFile(err);
                result = $"ERROR: {Windows.GetExceptionMessages(ex)}";
            }
            UpdateLogFile.WriteToUpdateLogFile($"Result: {result}", false);
            return result;
        }
        /// <summary>
        /// Verifies that a website can be located
        /// </summary>
        /// <param name="customActionData">Website name</param>
        /// <returns>"" if verified; otherwise, error message</returns>
        public static string VerifyWebSiteName(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("Verifying web site...");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            // An empty string means the site was found. Any other value is both shown to the user
            // and returned.
            string result = "";
            string siteName = customActionData;
            Logging.UpdateLogFile("Web site: " + siteName);

            try
            {
                ServerManager serverManager = new ServerManager();
                Logging.UpdateLogFile("Locating web site...");
                var site = serverManager.Sites[siteName];
                if (site != null)
                {
                    Logging.UpdateLogFile("Web site verified");
                }
                else
                {
                    Logging.UpdateLogFile("Unable to verify web site!");
                    result = "Web site not found";
                }
            }
            catch (Exception ex)
            {
                result = $"ERROR: {Windows.GetExceptionMessages(ex)}";
                Logging.UpdateLogFile(result);
            }
            if (!string.IsNullOrEmpty(result))
            {
                // The localized message, filled in with the site name, is followed by a space and
                // the result text.
                Windows.ShowMessage(L.Instance.__("KEY_MSG_CANNOT_VERIFY_WEBSITE", siteName) + " " + result, null);
            }
            return result;
        }

        /// <summary>
        /// Recycles an application pool
        /// </summary>
        /// <param name="customActionData">Application pool name</param>
        /// <returns></returns>
        public static string RecycleApplicationPool(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("Recycling application pool...");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            // The method returns "Success", "Application pool not found" or an "ERROR: " string,
            // and writes that result to the update log.
            string result = "Success";
            string poolName = customActionData;
            Logging.UpdateLogFile("Application pool: " + poolName);

            UpdateLogFile.WriteToUpdateLogFile($"Action: Recycling application pool: {poolName}", true);
            try
            {
                ServerManager serverManager = new ServerManager();
                Logging.UpdateLogFile("Locating application pool...");
                var pool = serverManager.ApplicationPools[poolName];
                if (pool != null)
                {
                    // The recycle is requested on the pool found by name, and the method then
                    // pauses three seconds before reporting success.
                    pool.Recycle();
                    Logging.UpdateLogFile("Application pool recycled: " + poolName);
                    Thread.Sleep(3000);
                }
                else
                {
                    Logging.UpdateLogFile("Error: Unable to locate application pool!");
                    result = "Application pool not found";
                }
            }
            catch (Exception ex)
            {
                Logging.UpdateLogFile("Error: " + Windows.GetExceptionMessages(ex));
                result = $"ERROR: {Windows.GetExceptionMessages(ex)}";
            }
            UpdateLogFile.WriteToUpdateLogFile($"Result: {result}", false);
            return result;
        }

        /// <summary>
        /// Tests for the existence of the specified application pool
        /// </summary>
        /// <param name="customActionData">Application pool name</param>
        /// <returns>"" if exists; otherwise, error message</returns>
        public static string VerifyApplicationPoolName(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("Verifying application pool name...");
            Logging.UpdateLogFile("customActionData: " + customActionData);

            // Same contract as VerifyWebSiteName: an empty string means the pool exists; otherwise
            // a localized message plus the result is shown and returned.
            string result = "";
            string poolName = customActionData;
            Logging.UpdateLogFile("Application pool: " + poolName);

            try
            {
                ServerManager serverManager = new ServerManager();
                Logging.UpdateLogFile("Locating application pool...");
                var pool = serverManager.ApplicationPools[poolName];
                if (pool != null)
                {
                    Logging.UpdateLogFile("Application pool verified: " + poolName);
                }
                else
                {
                    Logging.UpdateLogFile("Error: Unable to locate application pool!");
                    result = "Application pool not found";
                }
            }
            catch (Exception ex)
            {
                result = $"ERROR: {Windows.GetExceptionMessages(ex)}";
                Logging.UpdateLogFile(result);
            }
            if (!string.IsNullOrEmpty(result))
            {
                Windows.ShowMessage(L.Instance.__("KEY_MSG_CANNOT_VERIFY_APP_POOL", poolName) + " " + result, null);
            }
            return result;
        }

        /// <summary>
        /// Gets the recycling settings for the specified app pool
        /// </summary>
        /// <param name="appPoolName">Name of the application pool</param>
        /// <returns>"nnnn" if scheduled recycle time interval is used;
        /// "{nnnn;nnnn;nnn...}" if specific recycle times are used in 24 hour time format
        /// 1740 will be returned if unable to interpret app pool recycle setting
        /// </returns>
        public static string GetAppPoolRecyclingSettings(string appPoolName)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("Getting application pool recycling settings...");
            Logging.UpdateLogFile("App pool: " + appPoolName);

            // Fallback value returned when the pool is missing. There is no try block, so errors
            // while reading the pool propagate to the caller.
            string retVal = "1740";
            ServerManager serverManager = new ServerManager();
            Logging.UpdateLogFile("Locating application pool...");
            var pool = serverManager.ApplicationPools[appPoolName];
            if (pool != null)
            {
                // Specific times take precedence: when the schedule has any entries, the periodic
                // interval is not reported at all.
                if (pool.Recycling.PeriodicRestart.Schedule.Count > 0)
                {
                    retVal = "{";
                    // Each schedule entry is a time of day written as minutes since midnight, so
                    // 03:00 and 15:30 become 180 and 930.
                    foreach (var s in pool.Recycling.PeriodicRestart.Schedule)
                    {
                        retVal += s.Time.TotalMinutes.ToString() + ";";
                    }
                    // Drops the trailing semicolon and closes the brace, so the two entries above
                    // give "{180;930}". This is the shape SetAppPoolRecyclingSettings parses after
                    // the pool name.
                    retVal = retVal.Substring(0, retVal.Length - 1) + "}";
                    Logging.UpdateLogFile("Recycle schedule: " + retVal);
                }
                else
                {
                    // Without a schedule, the interval is returned in minutes; a 12-hour interval
                    // gives "720". TotalMinutes is a double, so a fractional interval produces a
                    // decimal string.
                    retVal = pool.Recycling.PeriodicRestart.Time.TotalMinutes.ToString();
                    Logging.UpdateLogFile("Recycle: " + retVal + " minutes");
                }
                return retVal;
            }
            Logging.UpdateLogFile("Unable to locate application pool!");
            Logging.UpdateLogFile("Using default recycle: " + retVal + " minutes");
            return retVal;
        }

        /// <summary>
        /// Sets the app pool recycling settings
        /// </summary>
        /// <param name="customActionData">
        /// [0] - App pool name
        /// [1] - "nnnn" if scheduled recycle time interval is used;
        /// "{nnnn;nnnn;nnn...}" if specific recycle times are used in 24 hour time format
        /// </param>
        /// <returns></returns>
        public static bool SetAppPoolRecyclingSettings(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("Setting application pool recycling settings...");
            Logging.UpdateLogFile("Settings: " + customActionData);

            // Splitting on every semicolon also splits the braced list, so "Pool;{180;930}"
            // becomes "Pool", "{180" and "930}". A second field must be present, because parts[1]
            // is read without a length check.
            string[] parts = customActionData.Split(';');
            string poolName = parts[0];
            Logging.UpdateLogFile("App pool: " + poolName);
            ServerManager serverManager = new ServerManager();
            Logging.UpdateLogFile("Locating application pool...");
            var pool = serverManager.ApplicationPools[poolName];
            if (pool != null)
            {
                // A leading brace selects schedule mode; any other second field is read as an
                // interval in minutes.
                if (parts[1].StartsWith("{"))
                {
                    // Existing schedule entries are removed first, so the new list replaces them
                    // rather than adding to them.
                    pool.Recycling.PeriodicRestart.Schedule.Clear();
                    int i = 0;
                    // The pre-increment starts at index 1, so every field after the pool name is
                    // used. Braces are stripped from each, turning "{180" and "930}" into 180 and
                    // 930, which become the times of day 03:00 and 15:30.
                    while (++i < parts.Length)
                    {
                        string time = parts[i].Replace("{", "").Replace("}", "");
                        Logging.UpdateLogFile("Recycle schedule: " + time);
                        pool.Recycling.PeriodicRestart.Schedule.Add(TimeSpan.FromMinutes(Convert.ToDouble(time)));
                    }
                }
                else
                {
                    Logging.UpdateLogFile("Recycle: " + parts[1] + " minutes");
                    // Interval mode sets only the periodic time, so "720" becomes 12 hours; any
                    // existing schedule entries are left as they are.
                    pool.Recycling.PeriodicRestart.Time = TimeSpan.FromMinutes(Convert.ToDouble(parts[1]));
                }
                // A single commit writes either change. The method returns true once the commit
                // succeeds and false only for a missing pool.
                serverManager.CommitChanges();
                return true;
            }
            Logging.UpdateLogFile("Unable to locate application pool!");
            return false;
        }

        /// <summary>
        /// Gets the app pool identity settings
        /// </summary>
        /// <param name="appPoolName">Name of the app pool to reference</param>
        /// <returns>A string including the identity type, ApplicationPoolIdentity, NetWorkService, LocalService, LocalSystem, SpecificUser;
        /// followed by a semicolon and the user name if "SpecificUser" was used</returns>
        public static string GetAppPoolIdentitySettings(string appPoolName)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("Getting application pool identity settings...");
            Logging.UpdateLogFile("App pool: " + appPoolName);
            string userName = "";
            ServerManager serverManager = new ServerManager();
            Logging.UpdateLogFile("Locating application pool...");
            var pool = serverManager.ApplicationPools[appPoolName];
            if (pool != null)
            {
                // The enum name is written as text, giving "ApplicationPoolIdentity;" with an
                // empty user part, or "SpecificUser;DOMAIN\name" when a user is set. These match
                // the identity-type and user-name fields that SetAppPoolIdentitySettings expects
                // after the pool name.
                var idType = pool.ProcessModel.IdentityType;
                if (idType == ProcessModelIdentityType.SpecificUser)
                {
                    userName = pool.ProcessModel.UserName;
                }
                return $"{idType};{userName}";
            }
            Logging.UpdateLogFile("Unable to locate application pool!");
            // An empty string means the pool was not found; a found pool always yields a string
            // containing a semicolon.
            return "";
        }

        /// <summary>
        /// SEts the app pool identity settings
        /// </summary>
        /// <param name="customActionData">
        /// [0] - App pool name
        /// [1] - Identity type: ApplicationPoolIdentity, NetworkService, LocalService, LocalSystem, SpecificUser
        /// [2] - Specific user name (used only if Identity type is "SpecificUser
        /// [3] - Password (optional); if blank and Identity type is "SpecificUser", password will be asked for
        /// [4] - Instruction and code to tell user why password is needed
        /// </param>
        /// <returns></returns>
        public static bool SetAppPoolIdentitySettings(string customActionData)
        {
            Logging.UpdateLogFile("*************************************");
            Logging.UpdateLogFile("Updating application pool identity settings...");
            // The fourth field (index 3, the password) is masked before the whole argument string
            // is logged.
            Logging.UpdateLogFile("Settings: " + string.Join(";", customActionData.Split(';').Select((p, i) => i == 3 ? "**********" : p)));

            // The fields are the pool name, the identity type, and then the optional user name,
            // password and instructions; missing trailing fields default to empty. Because fields
            // are separated by semicolons, a password that contains one shifts the instructions
            // field.
            string[] parts = customActionData.Split(';');
            string poolName = parts[0];
            string idType = parts[1];
            string userName = "";
            string password = "";
            if (parts.Length > 2)
            {
                userName = parts[2];
            }
            if (parts.Length > 3)
            {
                password = parts[3];
            }
            string instructions = parts.Length > 4 ? parts[4] : "";

            Logging.UpdateLogFile("App pool: " + poolName);
            Logging.UpdateLogFile("Identity type: " + idType);
            Logging.UpdateLogFile("User name: " + userName);
            Logging.UpdateLogFile("Password: **********");
            Logging.UpdateLogFile("Instructions: " + instructions);

            // Enum.TryParse is case-sensitive here, so "specificuser" fails and the method returns
            // false without changing anything. TryParse also accepts numeric strings.
            if (!Enum.TryParse(idType, out ProcessModelIdentityType type)) { return false; }

            // The password dialog appears only for SpecificUser with an empty password. Cancelling
            // returns false before the pool is touched; any other dialog result takes the dialog's
            // Password.
            if (type == ProcessModelIdentityType.SpecificUser && password == "")
            {
                
                PasswordDlg passwordDlg = new PasswordDlg(instructions, poolName, userName);
                if (passwordDlg.ShowDialog() == System.Windows.Forms.DialogResult.Cancel) { return false; }
                password = passwordDlg.Password;
            }

            ServerManager serverManager = new ServerManager();
            Logging.UpdateLogFile("Locating application pool...");
            var pool = serverManager.ApplicationPools[poolName];
            if (pool != null)
            {
                try
                {
                    // Counts attempts. Each pass stops the pool, writes the identity, commits,
                    // restarts the pool and rereads the settings, for at most five passes.
                    int retryCounter = 0;

                    // 'do' loop allows for validation that the change has been made
                    do
                    {
                        Logging.UpdateLogFile("Stopping application pool...");
                        pool.Stop();
                        var timeOut = DateTime.Now;
                        // Polls State without sleeping until the pool reports Stopped. After 30
                        // seconds it throws, and the catch below turns that into false; the start
                        // wait further down works the same way.
                        while (pool.State != ObjectState.Stopped)
                        {
                            if (timeOut.AddSeconds(30) < DateTime.Now)
                            {
                                throw new Exception("Timeout waiting for application pool to stop.");
                            }
                        }

                        Logging.UpdateLogFile("Setting application pool identity...");
                        pool.ProcessModel.IdentityType = type;
                        // The user name and password are written only for SpecificUser; for the
                        // other identity types, the stored user fields are not cleared.
                        if (type == ProcessModelIdentityType.SpecificUser)
                        {
                            pool.ProcessModel.UserName = userName;
                            pool.ProcessModel.Password = password;
                        }

                        Logging.UpdateLogFile("Committing changes...");
                        // The commit falls between the stop and the start, so the pool starts
                        // again after the new identity has been written.
                        serverManager.CommitChanges();

                        Logging.UpdateLogFile("Starting application pool...");
                        pool.Start();
                        timeOut = DateTime.Now;
                        while (pool.State != ObjectState.Started)
                        {
                            if (timeOut.AddSeconds(30) < DateTime.Now)
                            {
                                throw new Exception("Timeout waiting for application pool to start.");
                            }
                        }

                        // Validation reads the configuration through a new ServerManager. Success
                        // leaves the loop with retryCounter still below five.
                        if (ValidateAppPoolIdentitySettings(poolName, type, userName))
                        {
                            break;
                        }

                    } while (++retryCounter < 5);

                    // For example, success on the fifth pass breaks with retryCounter at 4 and
                    // returns true, while five failed validations raise it to 5 and return false.
                    if (retryCounter >= 5)
                    {
                        Logging.UpdateLogFile("Unable to set application pool identity settings!");
                        return false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Logging.UpdateLogFile("Error: " + Windows.GetExceptionMessages(ex));
                    return false;
                }
            }
            Logging.UpdateLogFile("Unable to locate application pool!");
            return false;
        }

        /// <summary>
        /// Validates the app pool identity settings
        /// </summary>
        /// <param name="appPoolName">Name of the app pool to reference"/></param>
        /// <param name="idType">Identity type to compare with app pool setting</param>
        /// <param name="userName">User name to compare with app pool setting</param>
        /// <returns></returns>
        private static bool ValidateAppPoolIdentitySettings(string appPoolName, ProcessModelIdentityType idType, string userName)
        {
            Logging.UpdateLogFile("Validating Application Pool settings for: " + appPoolName);
            // Uses its own ServerManager instead of the caller's pool object, so it checks the
            // configuration as it was committed.
            ServerManager serverManager = new ServerManager();
            Logging.UpdateLogFile("Locating application pool...");
            var pool = serverManager.ApplicationPools[appPoolName];
            if (pool != null)
            {
                // The identity type must match. The user name is compared, exactly and
                // case-sensitively, only for SpecificUser, and the password is never checked.
                if (idType != pool.ProcessModel.IdentityType)
                {
                    Logging.UpdateLogFile("Identity type is not correct!");
                    return false;
                }
                else if (idType == ProcessModelIdentityType.SpecificUser)
                {
                    if (userName != pool.ProcessModel.UserName)
                    {
                        Logging.UpdateLogFile("User name is not correct!");
                        return false;
                    }
                }
            }
            else
            {
                // A pool that cannot be found counts as a failed validation, so the caller
                // retries.
                Logging.UpdateLogFile("Unable to locate application pool!");
                return false;
            }
            return true;
        }


    }
}
