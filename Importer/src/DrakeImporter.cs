using System;
using System.Collections.Generic;
using System.Xml;

using log4net;
using ConverterUtil;
using DTaxView23;


namespace Importer
{
    /// <summary>
    /// Importer class supports IImporter interface, implements functioning methods to import
    ///     Drake productFolder data
    /// </summary>
    public class DrakeImporter : IImporter
    {
        private DTaxLoader23 Loader;
        private DTaxClients Clients;

        private static ILog Log = LogManager.GetLogger("Importer");

        public ImportReturn currentReturn { get; set; }

        #region Constructors

        public DrakeImporter(string productFolder)
        {
            Initialize(productFolder);
        }

        public DrakeImporter(string productFolder, ProductTypes type)
        {
            Initialize(productFolder, type);
        }

        #endregion

        #region IImporter

        /// <summary>
        ///  Flag for whether this ImportInterfave has been Initialized.
        /// </summary>
        public bool Initialized { get { return Clients != null; } }

        public void Initialize(string productFolder)
        {
            Initialize(productFolder, ProductTypes.Individual);
        }

        /// <summary>
        /// Loads the client returns of the given product types from the product folder. Business
        /// loads corporation, S corporation and partnership returns into the same client list.
        /// </summary>
        public void Initialize(string productFolder, ProductTypes type)
        {
            Log.InfoFormat("DrakeImporter Initializing {1} with folder {0}", productFolder, type);
            Loader = new DTaxLoader23();
            Clients = new DTaxClients();

            if ((type & ProductTypes.Individual) != 0)
            {
                Load(productFolder, modConstants.SysType.Individual);
            }
            if ((type & ProductTypes.Business) != 0)
            {
                Load(productFolder, modConstants.SysType.Corporation);
                Load(productFolder, modConstants.SysType.SCorporation);
                Load(productFolder, modConstants.SysType.Partnership);
            }
            Log.DebugFormat("Total of {0} clients loaded", Clients.Count);
        }

        /// <summary>
        /// Return sorted list of Strings containing all ID values for returns.
        /// </summary>
        public List<string> GetReturnList()
        {
            Log.Debug("DrakeImporter.GetReturnList");
            if (!Initialized)
                return null;

            List<string> returns = new List<string>();
            for (int index = 0; index < Clients.Count; index++)
            {
                // Load keeps a null entry for a file that gave no data.
                DTaxClient client = Clients.Item(index);
                if (client == null || string.IsNullOrEmpty(client.ID))
                {
                    Log.InfoFormat("Skipping empty return ({0} of {1})", index + 1, Clients.Count);
                    continue;
                }
                returns.Add(client.ID);
            }
            returns.Sort();
            Log.InfoFormat("{0} returns in the return list.", returns.Count);
            return returns;
        }

        /// <summary>
        /// Return the return data for the given return ID, or null when it is not loaded or its
        /// XML cannot be read.
        /// </summary>
        public ImportReturn GetReturn(string returnID)
        {
            Log.DebugFormat("DrakeImporter.GetReturn: {0}", returnID);
            if (!Initialized)
                return null;

            DTaxClient client = null;
            foreach (DTaxClient c in Clients)
            {
                if (c != null && c.ID == returnID)
                {
                    client = c;
                    break;
                }
            }
            if (client == null)
            {
                Log.DebugFormat("DrakeImporter.GetReturn could not locate return ID={0}.  Returning null.", returnID);
                return null;
            }

            ProductTypes prodType = client.WhichSystem == modConstants.SysType.Individual
                                        ? ProductTypes.Individual
                                        : ProductTypes.Business;
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(client.ToXML());
                return new ImportReturn(this, returnID, client.ID, doc, null, prodType);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("{0} thrown reading XML Data from return {1}: {2}", ex.GetType().Name, client.ID, ex);
                return null;
            }
        }

        /// <summary>
        /// Drake defines no compute formulas, so every formula is unknown.
        /// </summary>
        public string Compute(XmlElement elForm, string formula, params string[] args)
        {
            Log.WarnFormat("Compute: Formula '{0}' does not exist.  Specified formula: {1}", formula.ToUpper().Split('.')[0], formula);
            return "";
        }

        #endregion

        /// <summary>
        /// Load and append Drake Clients of the given SysType from the data folder
        /// </summary>
        private void Load(string productFolder, modConstants.SysType sysType)
        {
            try
            {
                foreach (DTaxClient client in Loader.Load(productFolder, sysType))
                {
                    Clients.Add(client);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("{0} caught loading {3} data: {1}\r\n{2}", ex.GetType().Name, ex.Message, ex, sysType);
                throw new Exception("Unable to load data", ex);
            }
        }
    }
}
