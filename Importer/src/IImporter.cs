using System.Collections.Generic;

using System.Xml;

namespace Importer
{
    /// <summary>
    /// Contract for reading returns from one product data folder; Initialize is expected to run
    /// before GetReturnList or GetReturn, which the Initialized property lets callers check.
    /// </summary>
    public interface IImporter
    {
        #region Properties
        /// <summary>
        /// Holds the return being worked on, so Compute can evaluate formulas against it.
        /// </summary>
        ImportReturn currentReturn { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Initializes tax return folder
        /// </summary>
        void Initialize(string productFolder);

        /// <summary>
        /// Returns true, if TaxView product has been initialized (folder is not null)
        /// </summary>
        bool Initialized { get; }

        /// <summary>
        /// Retrieves a list of returns from TaxView input file
        /// </summary>
        List<string> GetReturnList();

        /// <summary>
        /// Converts input file into ImportReturn object
        /// </summary>
        /// <param name="returnID">Selected return from TaxView file</param>
        ImportReturn GetReturn(string returnID);

        /// <summary>
        /// Computes IIF expression
        /// </summary>
        /// <param name="elForm">Form XML element</param>
        /// <param name="formula">IIF string</param>
        /// <returns>Value of IIF</returns>
        string Compute(XmlElement elForm, string formula, params string[] arguments);
        #endregion
    }
}
