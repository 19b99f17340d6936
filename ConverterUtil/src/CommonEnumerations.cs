using System;

namespace ConverterUtil
{
    /// <summary>
    /// Delegate to handle status messages
    /// </summary>
    /// <param name="sender">Object sending the message</param>
    /// <param name="status">Message</param>
    public delegate void StatusChangeHandler(object sender, ConverterStatus status);

    /// <summary>
    /// Types of returns handled by converters.
    /// </summary>
    public enum ReturnTypes
    {
        /// <summary>
        /// Individual Form 1040 -  US Individual Income Tax Return
        /// </summary>
        _1040,
        /// <summary>
        /// US Corporation Income Tax Return
        /// </summary>
        _1120,
        /// <summary>
        /// US Income Tax Return for an S Corporation 
        /// </summary>
        _1120S,
        /// <summary>
        /// US Return of Partnership Income
        /// </summary>
        _1065
    }

    /// <summary>
    /// Enumeration to identify tax products supported by the Converter.
    /// Both individual and business products are supported by some tax products.
    /// </summary>
    public enum Products
    {
        /// <summary>
        /// Drake
        /// </summary>
        Drake = 1,

        /// <summary>
        /// ProSeries
        /// </summary>
        ProSeries = 2,

        /// <summary>
        /// EvlaVo / EvlaVo Pro
        /// </summary>
        EvlaVo = 3,

        /// <summary>
        /// TaxWise
        /// </summary>
        TaxWise = 4,

        /// <summary>
        /// Business flavor of Drake
        /// </summary>
        Drake_Business = 101,

        /// <summary>
        /// Business flavor of ProSeries
        /// </summary>
        ProSeries_Business = 102,

        /// <summary>
        /// Business flavor of EvlaVo
        /// </summary>
        EvlaVo_Business = 103,

        /// <summary>
        /// Business flavor of TaxWise
        /// </summary>
        TaxWise_Business = 104,

        /// <summary>
        /// Product not specified.
        /// </summary>
        Unspecified = 0
    }

    /// <summary>
    /// Whether the Products supported are geared to individual tax
    /// preparation - Form 1040 - or to business preparation - Forms
    /// 1065, 1120 and 1120S.
    /// </summary>
    [Flags]
    public enum ProductTypes
    {
        /// <summary>
        /// Unknown 
        /// </summary>
        None = 0,

        /// <summary>
        /// Data Interchange files designed for electronic filing
        /// and storing of Form 1040, U.S. Individual Income Tax Returns.
        /// </summary>
        Individual = 0x01,

        /// <summary>
        /// Data Interchange files designed for electronic filing
        /// and storing of Forms 1120, U.S. Corporation Income Tax Returns,
        /// 1120S, U.S. Income Tax Returns for an S Corporation, and
        /// 1065, U.S. Return of Partnership Income.
        /// </summary>
        Business = 0x02,        

        /// <summary>
        /// Both individual and business
        /// </summary>
        Both = 0x03
    }


}
