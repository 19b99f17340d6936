/*
 * Turns the returns that an IImporter exposes into one output file. GetImporter picks an importer
 * for a Products value, GetMapData loads that product's XML map rows, and ConvertAllReturns walks
 * the importer's return list, calls ConvertReturn on each return and writes one encrypted base64
 * line per converted return. ConvertReturn applies the map rows in order, reading source values
 * with ImportReturn.GetData and either adding them as fields of a TargetReturn or, for targets
 * starting with '@', writing them back as attributes on the source return. Map sequences may hold
 * tilde (~) or dash (-) ranges that renumber target fields. Progress goes out through
 * StatusChange, built from the Item and Count fields that ConvertAllReturns maintains.
 */
using ConverterUtil;
using Importer;
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Converter
{
    /// <summary>
    /// Count, Item and Converting are instance fields that ConvertAllReturns, ConvertReturn and
    /// Status all read and write, so two conversions running at once on one instance would share
    /// them.
    /// </summary>
    public class ReturnConverter
    {
        // True briefly if we are converting.
        public bool Converting = false;

        /// <summary>
        /// Reports the static debug flag, which any instance's constructor may have switched on, so
        /// the answer is the same for every instance.
        /// </summary>
        public static bool isDebug()
        {
            return debugReturnConverter;
        }

        /// <summary>
        /// Static, so the constructor of any instance that turns it on also enables debug logging
        /// in the static GetMapData and in every other instance.
        /// </summary>
        private static bool debugReturnConverter = false;
        /// <summary>
        /// Static initializers run in textual order while debugReturnConverter is still false, so
        /// this and debugDash start false; only the constructor turns them on, together with
        /// debugReturnConverter.
        /// </summary>
        private static bool debugTilde = false || debugReturnConverter;
        private static bool debugDash = false || debugReturnConverter;
        /// <summary>
        /// The constructor never sets this flag; it alone gates the per-map-row and per-return
        /// timing logs in ConvertReturn.
        /// </summary>
        private static bool debugPerf = false;

        private const int EMPTY_FIELD_BREAK = 100;

        /// <summary>
        /// All log lines from this class go to the logger named "Converter".
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("Converter");

        /// <summary>
        /// Converter Status change event.
        /// </summary>
        public event StatusChangeHandler StatusChange;

        /// <summary>
        /// Reads the DebugConverter app setting once per instance; the debug flags it sets are
        /// static and are never switched back off here.
        /// </summary>
        public ReturnConverter()
        {
            try
            {
                var settingsReader = new AppSettingsReader();
                // AppSettingsReader.GetValue throws when the key is absent, and the empty catch
                // below swallows that, leaving debugging off. Only the exact lower-case text
                // "true" turns it on.
                if ((string)settingsReader.GetValue("DebugConverter", typeof(string)) == "true")
                {
                    debugReturnConverter = true;
                    debugTilde = debugDash = true;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Count is the number of returns in the current run and Item the one-based index of the
        /// return in hand; ConvertAllReturns sets both and resets them to zero when it finishes,
        /// and Status reads them.
        /// </summary>
        private int Count = 0;
        private int Item = 0;

        /// <summary>
        /// used during long running operations to update the user interface
        /// from backgroundworkers and such.
        /// </summary>
        /// <param name="message"></param>
        private void Status(string message)
        {
            // Item has already been incremented for the return being worked on, so Item - 1 is the
            // number finished; for example, while Item is 3 of 10 the status reports 2 of 10.
            // Math.Max keeps it at 0 before the first return.
            ConverterStatus status = new ConverterStatus(Math.Max(Item - 1, 0), Count, message);
            Log.Debug("ReturnConverter: " + status.ToString());
            // Raised synchronously on the caller's thread, so a handler that clears Converting is
            // seen at the very next check in ConvertAllReturns.
            if (StatusChange != null)
            {
                StatusChange(this, status);
            }
        }

        private void ImporterStatusHandler(object sender, ConverterStatus status)
        {
            // Passes the importer's item and message through but doubles its count, so importer
            // step 5 of 10 is reported as 5 of 20.
            ConverterStatus adjusted_status = new ConverterStatus(status.Item, status.Count * 2, status.Status);
            Log.Debug("ReturnConverter: " + adjusted_status.ToString());
            if (StatusChange != null)
            {
                StatusChange(this, adjusted_status);
            }
        }

        /// <summary>
        /// returns an importer object for the passed product type and location.
        /// </summary>
        /// <param name="product"></param>
        /// <param name="productLocation"></param>
        /// <returns></returns>
        public static IImporter GetImporter(string product, string productLocation)
        {
            // The name is turned into a Products value by Util.GetProductbyName, and the Products
            // overload below picks the importer.
            return GetImporter(Util.GetProductbyName(product), productLocation);
        }

        /// <summary>
        /// Returns an importer object for the passed product type and location.
        /// </summary>
        /// <param name="product"></param>
        /// <param name="productLocation"></param>
        /// <returns></returns>
        public static IImporter GetImporter(Products product, string productLocation)
        {
            // Each business variant passes ProductTypes.Business to the same importer class that
            // its plain variant uses with the single-argument constructor. Any Products value not
            // listed falls to default and yields null, so callers must check the result before
            // use.
            switch (product)
            {
                case Products.Drake:
                    return new DrakeImporter(productLocation);
                case Products.Drake_Business:
                    return new DrakeImporter(productLocation, ProductTypes.Business);
                case Products.ProSeries:
                    return new ProSeriesImporter(productLocation);
                case Products.ProSeries_Business:
                    return new ProSeriesImporter(productLocation, ProductTypes.Business);
                case Products.EvlaVo:
                    return new EvlaVoImporter(productLocation);
                case Products.EvlaVo_Business:
                    return new EvlaVoImporter(productLocation, ProductTypes.Business);
                case Products.TaxWise:
                    return new TaxWiseImporter(productLocation);
                case Products.TaxWise_Business:
                    return new TaxWiseImporter(productLocation, ProductTypes.Business);
                default:
                    return null;
            }
        }

        public static MapData GetMapData(string product)
        {
            // Resolves the name the same way as GetImporter, then loads the maps for that Products
            // value.
            return GetMapData(Util.GetProductbyName(product));
        }

        public static MapData GetMapData(Products product)
        {
            MapData mapData = new MapData();
            // The map file is named after the enum member itself, e.g. a member X_Business loads
            // X_Business.map.
            string productName = product.ToString();

            // The part before the first underscore is the root that names the shared common map,
            // so X_Business uses X_common.map; a name with no underscore is its own root.
            string productRootName = productName.Split('_')[0];

            if (debugReturnConverter)
            { Log.DebugFormat("ReturnConverter.GetMapData: loading maps for {0}", product); }

            // The product map sits in a maps folder beside the executable and is required.
            string path = Path.GetDirectoryName(Application.ExecutablePath) + "\\maps\\" + productName + ".map";
            if (File.Exists(path))
            {
                using (Stream stream = File.OpenRead(path))
                {
                    // The map is XML that the MapData DataSet reads directly.
                    mapData.ReadXml(stream);
                }
                if (debugReturnConverter)
                { Log.DebugFormat("ReturnConverter.GetMapData loaded {0} now has {1} rows.", path, mapData.Map.Rows.Count); }
            }
            else
            {
                string message = String.Format("ReturnConverter.GetMapData('{0}').  Map file '{1}' not found.",
                    product, path);
                Log.ErrorFormat(message);
                // A missing product map is logged and then thrown as FileNotFoundException, so no
                // partial MapData is ever returned.
                throw new FileNotFoundException(message);
            }

            // The common map is optional; when it is missing, nothing is thrown and the product
            // rows alone are used.
            path = Path.GetDirectoryName(Application.ExecutablePath) + "\\maps\\" + productRootName + "_common.map";
            if (File.Exists(path))
            {
                using (Stream stream = File.OpenRead(path))
                {
                    // Reads into the same MapData as the product map, so the row count logged next
                    // covers both files.
                    mapData.ReadXml(stream);
                }
                if (debugReturnConverter)
                { Log.DebugFormat("ReturnConverter.GetMapData loaded {0} now has {1} rows.", path, mapData.Map.Rows.Count); }
            }
            else if (debugReturnConverter)
            {
                Log.DebugFormat("ReturnConverter.GetMapData('{0}').  Map file '{1}' not found.", product, path);
            }

            Log.DebugFormat("ReturnConverter.GetMapData('{0}') returning DataSet with {1} rows.", product, mapData.Map.Rows.Count);
            return mapData;
        }

        /// <summary>
        /// Converts every return the importer lists into targetFilename. A return that cannot be
        /// extracted or converted is logged and counted as an error without stopping the run. At
        /// the end a summary is logged and raised through Status, and a Yes/No dialog offers the
        /// log when anything was not converted.
        /// </summary>
        public void ConvertAllReturns(IImporter importer, MapData mapData, string targetFilename)
        {
            try
            {
                // The wait cursor is set again after each return and restored to the default in
                // the finally block.
                Cursor.Current = Cursors.WaitCursor;
                // Code outside this loop, such as a StatusChange handler, can set Converting to
                // false; the loop checks it after each Status call and stops there.
                Converting = true;

                Log.Info("Convert all returns");
                Status("Importing all returns from selected product");

                // Maps each taxpayer ID already taken to the ReturnID that took it, so the first
                // return seen for an ID wins and later ones are skipped.
                Dictionary<string, string> processedReturns = new Dictionary<string, string>();

                var allStart = DateTime.Now;
                Count = 0;
                Item = 0;
                int converterrs = 0;
                int successes = 0;
                StringBuilder fileBuilder = null;

                // The StreamWriter creates or overwrites the file at once, but text is written
                // only after the loop, so the file stays empty when nothing converts or when an
                // exception escapes before the write.
                using (StreamWriter outfile = new StreamWriter(targetFilename))
                {
                    // Count comes from the importer's list, and the summary and dialog later
                    // compare successes against it.
                    List<string> returnIDs = importer.GetReturnList();
                    Count = returnIDs.Count;

                    foreach (string returnID in returnIDs)
                    {
                        DateTime start = DateTime.Now;
                        // Item is incremented before any work, so it is one-based for the messages
                        // and for Status.
                        ++Item;
                        Log.InfoFormat("Processing return {0} of {1}, Return ID '{2}'", Item, Count, returnID);

                        if (debugReturnConverter)
                        {
                            Log.DebugFormat("ReturnConverter: Extracting return {0} of {1}", Item, Count);
                        }
                        Status(String.Format("Extracting return {0} of {1}.", Item, Count));
                        // Stops the whole run, leaving nothing written for this return; the
                        // finally block clears Converting afterwards.
                        if (!Converting) break;

                        ImportReturn importReturn = null;
                        try
                        {
                            importReturn = importer.GetReturn(returnID);
                            // A null return is skipped without counting an error; it still makes
                            // successes fall short of Count, which can raise the "not converted"
                            // dialog.
                            if (importReturn == null)
                            {
                                continue;
                            }

                        }
                        catch (Exception x)
                        {
                            // An extraction failure counts as a conversion error and moves on to
                            // the next ID; the short message goes to the error log and the full
                            // exception text to the debug log.
                            ++converterrs;
                            Log.ErrorFormat("{0} extracting return with ID {1}:\r\n\r\n{2}\r\n", x.GetType().Name, returnID, x.Message);
                            Log.DebugFormat("ReturnConverter: {0} extracting return with ID {1}:\r\n\r\n{2}\r\n", x.GetType().Name, returnID, x.ToString());
                            continue;
                        }

                        Log.DebugFormat("ConvertAllReturns.Perf: Return {0} loaded in {1} seconds", returnID,
                            (DateTime.Now - start).TotalSeconds);

                        // Duplicates are detected by Tin before conversion, so a second return for
                        // the same taxpayer never reaches ConvertReturn.
                        if (processedReturns.ContainsKey(importReturn.Tin))
                        {
                            // The formatted TIN is used only in the warning text below.
                            string tin = Util.FormatTin(importReturn.Tin, importReturn.productType);

                            // Chooses the warning text: a different ReturnID names both returns;
                            // the same ReturnID names only this one unless the formatted TIN
                            // equals the ReturnID, in which case a generic message is used.
                            if (importReturn.ReturnID != processedReturns[importReturn.Tin])
                            {
                                Log.WarnFormat("Duplicate returns detected for taxpayer ID {0}.  Return {1} will not be converted over {2}", tin,
                                            importReturn.ReturnID, processedReturns[importReturn.Tin]);
                            }
                            else if (tin != importReturn.ReturnID)
                            {
                                Log.WarnFormat("Duplicate returns detected for taxpayer ID {0}.  Return {1} will not be converted.", tin,
                                            importReturn.ReturnID, processedReturns[importReturn.Tin]);
                            }
                            else
                            {
                                Log.WarnFormat("Duplicate returns detected for taxpayer ID {0}.  Duplicate returns will not be converted.", tin,
                                            importReturn.ReturnID, processedReturns[importReturn.Tin]);
                            }

                            continue;
                        }

                        // The TIN is recorded before ConvertReturn runs, so if this return then
                        // fails to convert, a later return with the same TIN is still skipped as a
                        // duplicate.
                        processedReturns.Add(importReturn.Tin, importReturn.ReturnID);


                        if (debugReturnConverter)
                        {
                            Log.DebugFormat("ReturnConverter: Converting return {0} of {1}", Item, Count);
                        }
                        Status(String.Format("Converting return {0} of {1}.", Item, Count));
                        // A second stop check between extraction and conversion.
                        if (!Converting) break;

                        string convertedReturn = null;
                        string base64;

                        try
                        {
                            // ConvertReturn yields the target text, which
                            // Util.EncryptStringToBase64_Aes turns into one base64 line. A failure
                            // in either counts as one error and skips the return.
                            convertedReturn = ConvertReturn(importReturn, mapData);
                            base64 = Util.EncryptStringToBase64_Aes(convertedReturn) + Environment.NewLine;
                        }
                        catch (Exception x)
                        {
                            ++converterrs;
                            Log.ErrorFormat("{0} in ConvertReturn, converting return with ID {1}:\r\n\r\n{2}\r\n", x.GetType().Name, returnID, x.Message);
                            Log.DebugFormat("ReturnConverter: {0} in ConvertReturn, converting return with ID {1}:\r\n\r\n{2}\r\n", x.GetType().Name, returnID, x.ToString());
                            continue;
                        }

                        if (fileBuilder == null)
                        {
                            // The first converted return seeds the builder, with capacity guessed
                            // as its own length times Count; for example, a 5,000-character return
                            // in a 40-return run reserves 200,000 characters.
                            fileBuilder = new StringBuilder(base64, convertedReturn.Length * Count);
                        }
                        else
                        {
                            fileBuilder.Append(base64);
                        }
                        ++successes;
                        // Re-applied after each return, since the Status events raised during the
                        // loop may have changed the cursor.
                        Cursor.Current = Cursors.WaitCursor;
                        Log.InfoFormat("ConvertAllReturns.Perf: Return {0} processed in {1} seconds", returnID,
                            (DateTime.Now - start).TotalSeconds);
                    }
                    // All converted lines are written in one call after the loop, including when
                    // the loop ended early on a stop.
                    if (fileBuilder != null)
                    { outfile.Write(fileBuilder.ToString()); }
                    Log.InfoFormat("ConvertAllReturns.Perf: {0} Returns processed in {1} seconds", returnIDs.Count,
                            (DateTime.Now - allStart).TotalSeconds);

                }

                // Example summary: 8 converted of 10 with 1 error means one return was skipped for
                // another reason, such as a duplicate or a null return.
                Log.InfoFormat("{0} returns of {1} converted.  {2} conversion errors.", successes, Count, converterrs);
                Status(String.Format("{0} returns of {1} converted.  {2} conversion errors.", successes, Count, converterrs));

                // The dialog appears for any errors or, when the run was not stopped, for any
                // shortfall. A stopped run with no errors shows no dialog, because Converting is
                // then false.
                if ((converterrs > 0) || (Converting && successes < Count))
                {
                    string title;
                    string message;

                    if (converterrs > 0)
                    {
                        // s pluralises the title and text; with converterrs 1 the title is
                        // "Conversion Error", with 3 it is "Conversion Errors".
                        string s = (converterrs == 1) ? string.Empty : "s";

                        title = "Conversion Error" + s;
                        message = ((converterrs == 1) ? "An error" : "Errors") +
                            String.Format(" prevented {0} return", converterrs) + s + " from being converted.\n\n" +
                            "Do you want to view the conversion log for details?";
                    }
                    else
                    {
                        // Reached only when there were no errors, so the shortfall is made of
                        // duplicates and null returns; for example, Count 10 and successes 8 gives
                        // "2 returns were not converted."
                        int nconv = Count - successes;
                        string s = (nconv == 1) ? string.Empty : "s";

                        title = "Conversion" + s;
                        message = String.Format("{0} return{1} ", nconv, s) + ((nconv == 1) ? "was" : "were") +
                            " not converted.\n\n" +
                            "Do you want to view the conversion log for details?";
                    }
                    // Choosing Yes opens the log in Notepad; a failure to launch is ignored so the
                    // dialog flow still finishes.
                    if (MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                    {
                        try
                        {
                            LaunchLogViewer();
                        }
                        catch
                        { }
                    }
                }
            }
            catch (Exception x)
            {
                // Only exceptions thrown outside the per-return try blocks land here, for example
                // from opening the output file or from GetReturnList; Item and Count still hold
                // the position reached.
                Log.ErrorFormat("{0} thrown converting return {1} of {2}:\n\n{3}\n", x.GetType().Name, Item, Count, x.Message);
                Log.DebugFormat("ReturnConverter: {0} thrown converting return {1} of {2}:\n\n{3}\n", x.GetType().Name, Item, Count, x.ToString());

                string title = "Conversion Error";
                // Item here is the one-based index of the return being processed when the
                // exception was thrown.
                string message = String.Format("An error prevented conversion from continuing. Only {0} of {1} returns were converted.\n\n", Item, Count) +
                    "Do you want to view the error log for details?";

                if (MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                {
                    try
                    {
                        LaunchLogViewer();
                    }
                    catch
                    { }
                }
            }
            finally
            {
                // Runs on success, on a stop and on failure, so Status and the flags read from a
                // clean state before the next run.
                Count = 0;
                Item = 0;
                Converting = false;
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Opens logs\Converter.log under the executable's folder in Notepad and returns without
        /// waiting for it.
        /// </summary>
        private void LaunchLogViewer()
        {
            string path = Path.GetDirectoryName(Application.ExecutablePath) + @"\" + @"logs\" + "Converter.log";
            Process process = new Process();
            process.EnableRaisingEvents = false;
            process.StartInfo.FileName = "notepad";
            process.StartInfo.Arguments = path;
            process.Start();
            // Disposing releases this Process object only; the Notepad window it started keeps
            // running.
            process.Dispose();
        }


        /// <summary>
        /// Builds the converted text for one return. Each map row is applied in order, with its
        /// Sequence choosing among plain, tilde (~) and dash (-) numbering, and the rendered
        /// TargetReturn is returned. Exceptions in parsing a row or in handling one value are
        /// logged and that row or value is skipped, so a return can convert with some fields
        /// missing.
        /// </summary>
        public string ConvertReturn(ImportReturn importReturn, MapData mapData)
        {
            Log.DebugFormat("ReturnConverter: Converting Return ID {0} for TIN {1}", importReturn.ReturnID, importReturn.Tin);

            // The importer is pointed at this return before any GetData, GetAttribute or
            // SetAttribute call below.
            importReturn.Importer.currentReturn = importReturn;

            DateTime convRetStart = DateTime.Now;

            // Fields for the whole return go into this TargetReturn, keyed by the return's Tin,
            // and the foreach that follows applies every map row to it.
            TargetReturn targetReturn = new TargetReturn(importReturn.Tin);
            //sequence renumbering magic

            foreach (MapData.MapRow row in mapData.Map.Rows)
            {
                // Start time for the per-row timing that debugPerf logs.
                DateTime fieldStart = DateTime.Now;
                if (debugReturnConverter)
                {
                    Status(String.Format("Converting return {0} of {1} Form {2} Field {3} Ops {4} Seq {5}",
                        Item, Count, row.FormNode, row.Field, row.FieldOps, row.Sequence));
                }

                // Per-row defaults make a plain row run the renumbering loop once: start and end
                // are both 0 and the step is 1. formInstance counts the values read within one
                // pass and becomes the occurrence number when the importer gives none.
                int formInstance = 1;
                int startSequence = 0;
                int stepSequence = 1;
                int endSequence = 0;
                // int.MinValue marks "no tilde index" for the form node and the field; only a
                // parsed tilde pair replaces it.
                int formNodeStartIndex = int.MinValue;
                int fieldStartIndex = int.MinValue;
                int fieldStep = 1;

                string staticSequenceParam = String.Empty;
                string sequenceDescription = String.Empty; // beginning and ending ,parameters.  Can be empty.  If present include it's leading ','

                int maxLength = 1;  // the length to format the sequence field to.

                string formNodeTarget = row.FormNode;
                string formNodePrefix = string.Empty;  // only used with tilde (~)
                string formNodeSuffix = string.Empty;  // only used with tilde (~)
                string fieldTarget = row.Field;
                string fieldPrefix = string.Empty;
                string fieldSuffix = string.Empty;

                try
                {
                    // Tilde ranges take the form start~end with optional ,STEPn and ,FIELDSTEPn
                    // parameters. For "A001~010,STEP2": the prefix is "A", start 1, end 10, step
                    // 2, so the loop below runs for 1, 3, 5, 7 and 9 and targets A001, A003 and so
                    // on up to A009.
                    if (row.Sequence.Contains('~'))
                    {
                        string[] sequenceParts = row.Sequence.Split('~');
                        string sequenceStart;

                        if (debugReturnConverter)
                        {
                            Log.DebugFormat("ReturnConverter: Performing tilde (~) expansion for sequence {0}", row.Sequence);
                        }
                        // The leading letters of the start, up to four, become a fixed prefix, and
                        // the digit width is padded with at least 4, 3 or 2 digits for zero, one
                        // or two prefix characters respectively.
                        if (sequenceParts[0].IsNumeric())
                        {
                            staticSequenceParam = "";
                            sequenceStart = sequenceParts[0];
                            // Numeric start: "7~12" pads to width 4, giving 0007 through 0012.
                            maxLength = Math.Max(sequenceStart.Length, 4);
                            if (debugTilde)
                            {
                                Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  Numeric range expansion from {1} to...", row.Sequence, sequenceStart.PadLeft(4, '0'));
                            }
                        }
                        else if ((!sequenceParts[0].Substring(0, 1).IsNumeric()) && sequenceParts[0].Substring(1).IsNumeric())
                        {
                            // One-character prefix: "A1~5" gives A001 through A005, because the
                            // width is at least 3.
                            staticSequenceParam = sequenceParts[0].Substring(0, 1);
                            sequenceStart = sequenceParts[0].Substring(1);
                            maxLength = Math.Max(sequenceStart.Length, 3);
                            if (debugTilde)
                            {
                                Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  Single Alpha range expansion from '{1}' {2} to...", row.Sequence, staticSequenceParam, sequenceStart.PadLeft(maxLength, '0'));
                            }
                        }
                        else if ((!sequenceParts[0].Substring(0, 2).IsNumeric()) && sequenceParts[0].Substring(2).IsNumeric())
                        {
                            // Two-character prefix: the width is at least 2, e.g. "AB1~5" gives
                            // AB01 through AB05.
                            staticSequenceParam = sequenceParts[0].Substring(0, 2);
                            sequenceStart = sequenceParts[0].Substring(2);
                            maxLength = Math.Max(sequenceStart.Length, 2);
                            if (debugTilde)
                            {
                                Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  Single Alpha range expansion from '{1}' {2} to...", row.Sequence, staticSequenceParam, sequenceStart.PadLeft(maxLength, '0'));
                            }
                        }
                        else if ((!sequenceParts[0].Substring(0, 3).IsNumeric()) && sequenceParts[0].Substring(3).IsNumeric())
                        {
                            // Three or four prefix characters: the width is exactly the number of
                            // start digits, later widened only by the end value.
                            staticSequenceParam = sequenceParts[0].Substring(0, 3);
                            sequenceStart = sequenceParts[0].Substring(3);
                            maxLength = sequenceStart.Length;
                            if (debugTilde)
                            {
                                Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  Single Alpha range expansion from '{1}' {2} to...", row.Sequence, staticSequenceParam, sequenceStart.PadLeft(maxLength, '0'));
                            }
                        }
                        else if ((!sequenceParts[0].Substring(0, 4).IsNumeric()) && sequenceParts[0].Substring(4).IsNumeric())
                        {
                            staticSequenceParam = sequenceParts[0].Substring(0, 4);
                            sequenceStart = sequenceParts[0].Substring(4);
                            maxLength = sequenceStart.Length;
                            if (debugTilde)
                            {
                                Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  Single Alpha range expansion from '{1}' {2} to...", row.Sequence, staticSequenceParam, sequenceStart.PadLeft(maxLength, '0'));
                            }
                        }
                        else
                        {
                            // The exception is caught below and the whole map row is skipped. A
                            // start too short for one of the Substring calls above throws there
                            // instead and is handled the same way.
                            throw new Exception(String.Format("ReturnConverter: Tilde (~) expansion:  Odd sequence range {0} - not yet implemented",
                                    sequenceParts[0]));
                        }
                        //////
                        //  Now account for the max plus possible STEP and FIELDSTEP
                        //////
                        string sequenceEndString;
                        // Text after the first comma of the end part holds the parameters; the end
                        // value's length can widen the padding, e.g. "A1~100" pads to width 3.
                        if (sequenceParts[1].Contains(','))
                        {
                            sequenceEndString = sequenceParts[1].Substring(0, sequenceParts[1].IndexOf(','));
                            maxLength = Math.Max(maxLength, sequenceEndString.Length);
                            if (debugTilde)
                            {
                                Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  ...to {1}", row.Sequence, sequenceEndString.PadLeft(maxLength, '0'));
                            }

                            sequenceDescription = sequenceParts[1].Substring(sequenceParts[1].IndexOf(','));
                            // STEP must come first among the parameters. "STEP2,FIELDSTEP3" yields
                            // step "2" and leaves ",FIELDSTEP3" for the next check.
                            if (sequenceDescription.StartsWith(",STEP"))
                            {
                                sequenceDescription = sequenceDescription.Substring(1);  // strip leading ',', we don't need it anymore.
                                string stepString;
                                if (sequenceDescription.Contains(','))
                                {
                                    // 4 is the length of "STEP", so the step digits run from there
                                    // up to the next comma.
                                    stepString = sequenceDescription.Substring(4, sequenceDescription.IndexOf(',') - 4);
                                    sequenceDescription = sequenceDescription.Substring(sequenceDescription.IndexOf(','));
                                    if (debugTilde)
                                    {
                                        Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  STEP={1},{2}.", row.Sequence, stepString, sequenceDescription);
                                    }
                                }
                                else
                                {
                                    stepString = sequenceDescription.Substring(4);
                                    sequenceDescription = String.Empty;
                                    if (debugTilde)
                                    {
                                        Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  STEP={1}.", row.Sequence, stepString);
                                    }
                                }
                                if (!int.TryParse(stepString, out stepSequence))
                                {
                                    Log.ErrorFormat("Tilde (~) expansion cannot parse STEP value '{0}' from sequence map '{1}' on form ({2}) field {3}", stepString, row.Sequence, row.FormNode, row.Field);
                                    // continue here moves to the next map row, so a bad STEP drops
                                    // the whole row.
                                    continue;
                                }
                            }
                            // FIELDSTEP is the amount the tilde index in the form node and field
                            // advances per pass; it is separate from STEP, which advances the
                            // sequence number.
                            if (sequenceDescription.StartsWith(",FIELDSTEP"))
                            {
                                sequenceDescription = sequenceDescription.Substring(1);  // strip leading ',', we don't need it anymore.
                                string stepString;
                                if (sequenceDescription.Contains(','))
                                {
                                    // 9 is the length of "FIELDSTEP". Any parameters left after it
                                    // stay in sequenceDescription and are appended to each target
                                    // field.
                                    stepString = sequenceDescription.Substring(9, sequenceDescription.IndexOf(',') - 9);
                                    sequenceDescription = sequenceDescription.Substring(sequenceDescription.IndexOf(','));
                                    if (debugTilde)
                                    {
                                        Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  FIELDSTEP={1},{2}.", row.Sequence, stepString, sequenceDescription);
                                    }
                                }
                                else
                                {
                                    stepString = sequenceDescription.Substring(9);
                                    sequenceDescription = String.Empty;
                                    if (debugTilde)
                                    {
                                        Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  FIELDSTEP={1}.", row.Sequence, stepString);
                                    }
                                }
                                if (!int.TryParse(stepString, out fieldStep))
                                {
                                    Log.ErrorFormat("Tilde (~) expansion cannot parse FIELDSTEP value '{0}' from sequence map '{1}' on form ({2}) field {3}", stepString, row.Sequence, row.FormNode, row.Field);
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            // Without parameters the whole text after '~' is the end value, and
                            // sequenceDescription stays empty.
                            sequenceEndString = sequenceParts[1];
                            maxLength = Math.Max(maxLength, sequenceEndString.Length);
                            if (debugTilde)
                            {
                                Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  ...to {1}", row.Sequence, sequenceEndString.PadLeft(maxLength, '0'));
                            }
                        }

                        // Both bounds must parse as integers, otherwise the row is dropped; with
                        // end below start the renumbering loop never runs and the row adds
                        // nothing.
                        if (!int.TryParse(sequenceStart, out startSequence))
                        {
                            Log.ErrorFormat("Tilde (~) expansion cannot parse start value '{0}' from sequence map '{1}' on form ({2}) field {3}", sequenceStart, row.Sequence, row.FormNode, row.Field);
                            continue;
                        }
                        if (!int.TryParse(sequenceEndString, out endSequence))
                        {
                            Log.ErrorFormat("Tilde (~) expansion cannot parse max value '{0}' from sequence map '{1}' on form ({2}) field {3}", sequenceEndString, row.Sequence, row.FormNode, row.Field);
                            continue;
                        }

                        // A form node may carry its own tilde index pair, such as "F~1~", which is
                        // renumbered on every pass of the sequence range.
                        if (formNodeTarget.Contains('~'))
                        {
                            if (debugTilde)
                            {
                                Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  Form node expansion {1}.", row.Sequence, formNodeTarget);
                            }

                            // An odd count of '~' means an unmatched marker, and the row is
                            // dropped.
                            if (formNodeTarget.Count(c => c == '~') % 2 == 0)  // no odd number of '~' chars
                            {
                                // For "F~1~/L~1~": the prefix is "F", the start index is 1 and the
                                // suffix is "/L~1~"; later pairs in the suffix get the same index
                                // during the loop.
                                int start = formNodeTarget.IndexOf('~');
                                int end = formNodeTarget.IndexOf('~', start + 1);
                                formNodePrefix = formNodeTarget.Substring(0, start);
                                if (!int.TryParse(formNodeTarget.Substring(start + 1, end - 1 - start), out formNodeStartIndex))
                                {
                                    formNodeStartIndex = int.MinValue;
                                    Log.ErrorFormat("Tilde (~) expansion cannot parse FormNodeStartIndex from FormNode {0}", formNodeTarget);
                                    continue;
                                }
                                formNodeSuffix = formNodeTarget.Substring(end + 1);

                                if (debugTilde)
                                {
                                    Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  Form node expansion {1} = {2},{3}.",
                                        row.Sequence, formNodeTarget, formNodePrefix, formNodeSuffix);
                                }
                            }
                            else
                            {
                                Log.ErrorFormat("Tilde (~) expansion missing or extra ~ in FormNode {0}.", formNodeTarget);
                                continue;
                            }
                        }

                        // Field names use the same tilde index scheme as form nodes, with their
                        // own index but the shared fieldStep.
                        if (fieldTarget.Contains('~'))
                        {
                            if (debugTilde)
                            {
                                Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  field expansion {1}.", row.Sequence, fieldTarget);
                            }

                            if (fieldTarget.Count(c => c == '~') % 2 == 0)  // no odd number of '~' chars
                            {
                                int start = fieldTarget.IndexOf('~');
                                int end = fieldTarget.IndexOf('~', start + 1);
                                fieldPrefix = fieldTarget.Substring(0, start);
                                if (!int.TryParse(fieldTarget.Substring(start + 1, end - 1 - start), out fieldStartIndex))
                                {
                                    fieldStartIndex = int.MinValue;
                                    Log.ErrorFormat("Tilde (~) expansion cannot parse FieldStartIndex from Field {0}", fieldTarget);
                                    continue;
                                }
                                fieldSuffix = fieldTarget.Substring(end + 1);

                                if (debugTilde)
                                {
                                    Log.DebugFormat("ReturnConverter: Tilde (~) expansion sequence {0}:  field expansion {1} = {2},{3}.",
                                        row.Sequence, fieldTarget, fieldPrefix, fieldSuffix);
                                }
                            }
                            else
                            {
                                Log.ErrorFormat("Tilde (~) expansion missing starting or ending ~ in Field {0}.", fieldTarget);
                                continue;
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    Log.ErrorFormat("{0} thrown processing Form AND Field name/sequence renumbering {2} {3} [{4}] to target return from {5} field {6}:  {1}",
                         x.GetType().Name, x, row.RecordId, formInstance, row.Sequence, row.FormNode, row.Field);
                    // Any exception thrown while parsing the row's numbering is logged, and the
                    // row is skipped with nothing added.
                    continue;
                }

                // the core of the tilde (~) renumbering loop.
                while (startSequence <= endSequence)
                {
                    // Each pass of this loop reads one sequence number. The expanded form node is
                    // rebuilt from prefix, index and suffix before reading, then the index
                    // advances.
                    if (formNodeStartIndex != int.MinValue)
                    {
                        //CAREFUL!
                        formNodeTarget = formNodePrefix + formNodeStartIndex.ToString() + formNodeSuffix;
                        // Replaces each remaining ~n~ pair with the current index; with index 4,
                        // "F4/L~1~" becomes "F4/L4".
                        while (formNodeTarget.Contains('~'))
                        {
                            int start = formNodeTarget.IndexOf('~');
                            int end = formNodeTarget.IndexOf('~', start + 1);
                            formNodeTarget = formNodeTarget.Substring(0, start) + formNodeStartIndex.ToString() +
                                            formNodeTarget.Substring(end + 1);
                        }
                        // The index advances by fieldStep, not stepSequence; with fieldStep 3 and
                        // start 1 the passes read F1, F4, F7 and so on.
                        formNodeStartIndex = formNodeStartIndex + fieldStep;
                    }
                    // The same rebuild and advance for a tilde index in the field name.
                    if (fieldStartIndex != int.MinValue)
                    {
                        //CAREFUL
                        fieldTarget = fieldPrefix + fieldStartIndex.ToString() + fieldSuffix;
                        while (fieldTarget.Contains('~'))
                        {
                            int start = fieldTarget.IndexOf('~');
                            int end = fieldTarget.IndexOf('~', start + 1);
                            fieldTarget = fieldTarget.Substring(0, start) + fieldStartIndex.ToString() +
                                            fieldTarget.Substring(end + 1);
                        }
                        fieldStartIndex = fieldStartIndex + fieldStep;
                    }

                    if (endSequence != 0)  // only reset the form/record instance when  the target sequence id is in play.
                    {
                        formInstance = 1;
                    }

                    // An empty form node reads nothing on this pass, but the sequence still
                    // advances at the bottom of the loop.
                    if (!string.IsNullOrEmpty(formNodeTarget))
                    {
                        if (debugReturnConverter)
                        {
                            Log.DebugFormat("ReturnConverter: Reading form {0} field {1}", formNodeTarget, fieldTarget);
                        }

                        int empties = 0;
                        // Reads every value for this form and field from the source return, with
                        // the row's FieldOps passed through to the importer.
                        IEnumerable<DataItem> formDataLoop = importReturn.GetData(formNodeTarget, fieldTarget, row.FieldOps);

                        // Each value read produces at most one target field or attribute;
                        // formInstance counts the values in this pass.
                        foreach (DataItem di in formDataLoop)
                        {
                            try
                            {
                                string formData = di.Data;
                                string targetField;
                                int formOccurrence;

                                // Dash renumbering applies only when the sequence has no '~'; the
                                // numbering is recomputed for every value read.
                                if (row.Sequence.Contains('-') && !row.Sequence.Contains('~'))
                                {
                                    // Apply dash (-) renumbering.
                                    string[] expansionParts = row.Sequence.Split(new char[] { ',' }, 2);
                                    // The split is on the first comma only, so "L01-05,STEP2"
                                    // gives the range "L01-05" and the parameter "STEP2".
                                    string[] sequenceParts = expansionParts[0].Split('-');
                                    // Each branch below sets the start from the part before the dash.
                                    string sequenceStart = sequenceParts[0];
                                    // The end value has no prefix and must parse as an integer,
                                    // e.g. the "05" in "L01-05".
                                    string maxSequence = sequenceParts[1];
                                    int base_Sequence = 0;
                                    int end_sequence = 0;

                                    if (debugReturnConverter || debugDash)
                                    {
                                        Log.DebugFormat("ReturnConverter: Performing Dash (-) expansion for sequence {0}", row.Sequence);
                                    }
                                    // For a numeric start the width is the larger of the current
                                    // width and the end value's length, so "1-12" gives 01 through
                                    // 12.
                                    if (sequenceParts[0].IsNumeric())
                                    {
                                        staticSequenceParam = "";
                                        sequenceStart = sequenceParts[0];
                                        maxLength = Math.Max(maxLength, maxSequence.Length);
                                        if (debugDash)
                                        {
                                            Log.DebugFormat("ReturnConverter: Dash (-) expansion sequence {0}:  Numeric range expansion from {1} to {2}", row.Sequence, sequenceStart.PadLeft(4, '0'), maxSequence.PadLeft(4, '0'));
                                        }
                                    }
                                    else if ((!sequenceParts[0].Substring(0, 1).IsNumeric()) && sequenceParts[0].Substring(1).IsNumeric())
                                    {
                                        staticSequenceParam = sequenceParts[0].Substring(0, 1);
                                        sequenceStart = sequenceParts[0].Substring(1);
                                        // The prefixed branches set the width from the start
                                        // digits, as in the tilde case; "L01-05" pads to width 3.
                                        maxLength = Math.Max(sequenceStart.Length, 3);
                                        if (debugDash)
                                        {
                                            Log.DebugFormat("ReturnConverter: Dash (-) expansion sequence {0}:  Single Alpha range expansion from '{1}' {2} to {3}", row.Sequence, staticSequenceParam, sequenceStart.PadLeft(maxLength, '0'), maxSequence.PadLeft(maxLength, '0'));
                                        }
                                    }
                                    else if ((!sequenceParts[0].Substring(0, 2).IsNumeric()) && sequenceParts[0].Substring(2).IsNumeric())
                                    {
                                        staticSequenceParam = sequenceParts[0].Substring(0, 2);
                                        sequenceStart = sequenceParts[0].Substring(2);
                                        maxLength = Math.Max(sequenceStart.Length, 2);
                                        if (debugDash)
                                        {
                                            Log.DebugFormat("ReturnConverter: Dash (-) expansion sequence {0}:  Single Alpha range expansion from '{1}' {2} to {3}", row.Sequence, staticSequenceParam, sequenceStart.PadLeft(maxLength, '0'), maxSequence.PadLeft(maxLength, '0'));
                                        }
                                    }
                                    else if ((!sequenceParts[0].Substring(0, 3).IsNumeric()) && sequenceParts[0].Substring(3).IsNumeric())
                                    {
                                        staticSequenceParam = sequenceParts[0].Substring(0, 3);
                                        sequenceStart = sequenceParts[0].Substring(3);
                                        maxLength = sequenceStart.Length;
                                        if (debugDash)
                                        {
                                            Log.DebugFormat("ReturnConverter: Dash (-) expansion sequence {0}:  Single Alpha range expansion from '{1}' {2} to {3}", row.Sequence, staticSequenceParam, sequenceStart.PadLeft(maxLength, '0'), maxSequence.PadLeft(maxLength, '0'));
                                        }
                                    }
                                    else if ((!sequenceParts[0].Substring(0, 4).IsNumeric()) && sequenceParts[0].Substring(4).IsNumeric())
                                    {
                                        staticSequenceParam = sequenceParts[0].Substring(0, 4);
                                        sequenceStart = sequenceParts[0].Substring(4);
                                        maxLength = sequenceStart.Length;
                                        if (debugDash)
                                        {
                                            Log.DebugFormat("ReturnConverter: Dash (-) expansion sequence {0}:  Single Alpha range expansion from '{1}' {2} to {3}", row.Sequence, staticSequenceParam, sequenceStart.PadLeft(maxLength, '0'), maxSequence.PadLeft(maxLength, '0'));
                                        }

                                    }
                                    else
                                    {
                                        throw new Exception(String.Format("ReturnConverter: Dash (-) expansion:  Odd sequence range {0} - not yet implemented",
                                                sequenceParts[0]));
                                    }

                                    // Only STEP is read from the parameter, but the whole
                                    // parameter text is appended to the target field below.
                                    if (expansionParts.Count() > 1)
                                    {
                                        if (debugDash)
                                        {
                                            Log.DebugFormat("Dash (-) expansion processing parameter {0}", expansionParts[1]);
                                        }
                                        if (expansionParts[1].StartsWith("STEP"))
                                        {
                                            string stepString = expansionParts[1].Substring(4);
                                            if (debugDash)
                                            {
                                                Log.DebugFormat("ReturnConverter: Dash (-) expansion sequence {0}:  STEP={1}.", row.Sequence, stepString);
                                            }
                                            if (!int.TryParse(stepString, out stepSequence))
                                            {
                                                Log.ErrorFormat("Dash (-) expansion cannot parse STEP value '{0}' from sequence map '{1}' on form ({2}) field {3}", stepString, row.Sequence, row.FormNode, row.Field);
                                                // continue skips only this value, before
                                                // formInstance is incremented, so the next value is
                                                // numbered with the same instance.
                                                continue;
                                            }
                                        }
                                        if (debugDash)
                                        {
                                            Log.DebugFormat("ReturnConverter: Dash (-) expansion sequence {0}:  {1} to {2} step {3}", row.Sequence, sequenceStart.PadLeft(maxLength, '0'), maxSequence.PadLeft(maxLength, '0'), stepSequence);
                                        }
                                    }
                                    // break stops reading the remaining values for this row.
                                    if (!int.TryParse(sequenceStart, out base_Sequence))
                                    {
                                        Log.WarnFormat("Dash (-) expansion cannot parse base value '{0}' from sequence map '{1}' on form ({2}) field {3}", sequenceStart, row.Sequence, row.FormNode, row.Field);
                                        break;
                                    }
                                    if (!int.TryParse(maxSequence, out end_sequence))
                                    {
                                        Log.WarnFormat("Dash (-) expansion cannot parse max value '{0}' from sequence map '{1}' on form ({2}) field {3}", sequenceParts[1], row.Sequence, row.FormNode, row.Field);
                                        break;
                                    }
                                    if (debugDash)
                                    {
                                        Log.DebugFormat("ReturnConverter: Dash (-) expansion:  Starting value of {0}.", base_Sequence);
                                    }
                                    // Each value gets the next number in the range: for
                                    // "L01-05,STEP2", values 1, 2 and 3 get 1, 3 and 5, and the
                                    // fourth gives 7.
                                    base_Sequence = base_Sequence + (formInstance - 1) * stepSequence;
                                    if (debugDash)
                                    {
                                        Log.DebugFormat("ReturnConverter: Dash (-) expansion:  Computed new value of {0} from occurrence {1} and sequence step {2}.",
                                            base_Sequence, formInstance, stepSequence);
                                    }
                                    // When the computed number passes the end, the remaining
                                    // values for the row are not read; in the example above the
                                    // fourth value stops the row.
                                    if (base_Sequence > end_sequence)
                                    {
                                        Log.DebugFormat("Dash (-) expansion - Occurrence {0} has exceeded max value from sequence map '{1}' on form ({2}) field {3}", formInstance, row.Sequence, row.FormNode, row.Field);
                                        break;
                                    }
                                    // Dash numbering already encodes the position, so when the
                                    // importer gives no occurrence, 1 is used instead of
                                    // formInstance.
                                    formOccurrence = (di.Occurrence == null) ? 1 : di.Occurrence.Value;
                                    // Gives "L001" for the first value of "L01-05", and with the
                                    // parameter appended "L001,STEP2".
                                    targetField = staticSequenceParam + base_Sequence.ToString().PadLeft(maxLength, '0');
                                    if (expansionParts.Length > 1)
                                    {
                                        targetField += "," + expansionParts[1];
                                    }
                                    if (debugReturnConverter || debugDash)
                                    {
                                        Log.DebugFormat("ReturnConverter: ..Adding a value of '{0}' to form '{1}', sequence '{2}'.", di.Data, row.RecordId, targetField);
                                    }
                                }
                                else if (endSequence != 0)
                                {
                                    // Apply tilde (~) renumbering.
                                    if (debugReturnConverter)
                                    {
                                        Log.DebugFormat("ReturnConverter: Continuing form/field sequence renumbering magic for dash (-) and tilde (~) expansion, sequence {0}", row.Sequence);
                                    }
                                    // Tilde numbering: every value in one pass gets the same field
                                    // number and differs only by occurrence, which is
                                    // formInstance, reset to 1 at the start of each pass, unless
                                    // the importer gives one.
                                    formOccurrence = (di.Occurrence == null) ? formInstance : di.Occurrence.Value;
                                    // Example: prefix "A", startSequence 3 and width 3 give
                                    // "A003", plus any parameters left unparsed.
                                    targetField = staticSequenceParam + startSequence.ToString().PadLeft(maxLength, '0') + sequenceDescription;
                                    if (debugReturnConverter) { Log.DebugFormat("ReturnConverter: ...Tilde (~) expansion adding a value of '{0}' to form '{1}', sequence '{2}'.", di.Data, row.RecordId, targetField); }
                                }
                                else
                                {
                                    // Do not expand (-,~) a sequence!
                                    formOccurrence = (di.Occurrence == null) ? formInstance : di.Occurrence.Value;
                                    // Plain rows use the Sequence text unchanged as the target
                                    // field.
                                    targetField = row.Sequence;
                                    if (debugReturnConverter) { Log.DebugFormat("ReturnConverter: ..Adding occurrence {0} with a value of '{1}' to form '{2}', sequence '{3}'.", formOccurrence, di.Data, row.RecordId, targetField); }
                                }

                                // These placeholder values are replaced by the row's RecordId or
                                // by the occurrence number chosen above.
                                if (formData == "$$REC") formData = row.RecordId;
                                if (formData == "$$OCCURRENCE") formData = formOccurrence.ToString();

                                // A target starting with '@' writes an attribute back onto the
                                // source return's form instead of adding a field to the target
                                // return, and does not touch the empty count.
                                if (targetField.StartsWith("@"))
                                {
                                    if (debugReturnConverter)
                                    {
                                        Log.DebugFormat("ReturnConverter: Attribute processing for target {0} on occurrence {1} of {2} with a value of '{3}'",
                                            targetField, formOccurrence, row.FormNode, formData);
                                    }
                                    // "@Name,APP" splits into the attribute "@Name" and the
                                    // operation "APP"; text after a second comma is ignored.
                                    string[] targParts = targetField.Split(',');

                                    targetField = targParts[0];
                                    if (targParts.Length > 1)
                                    {
                                        string operation = targParts[1].ToUpper().Trim();
                                        // The current value is read from row.FormNode, not from
                                        // the expanded tilde form node, and the result below is
                                        // written back to the same place.
                                        string origValue = importReturn.GetAttribute(row.FormNode, formOccurrence, targetField);
                                        try
                                        {
                                            switch (operation)
                                            {
                                                case "APP":
                                                case "APPEND":
                                                    // APPEND concatenates with no separator and SPACE
                                                    // inserts one space; when the current value is
                                                    // empty, the new value is used alone.
                                                    if (!string.IsNullOrEmpty(origValue)) formData = origValue + formData;
                                                    break;
                                                case "SPC":
                                                case "SPACE":
                                                    if (!string.IsNullOrEmpty(origValue)) formData = origValue + " " + formData;
                                                    break;
                                                case "ADD":
                                                    // ADD, SUBTRACT and PERCENT are done by the Util
                                                    // helpers; an exception from them is logged as a
                                                    // warning, and the value read is then written
                                                    // unchanged.
                                                    formData = Util.Add(origValue, formData);
                                                    break;
                                                case "SUB":
                                                case "SUBTRACT":
                                                    formData = Util.Subtract(origValue, formData);
                                                    break;
                                                case "PCT":
                                                case "PERCENT":
                                                    formData = Util.Percent(origValue, formData);
                                                    break;
                                                // An unknown operation only logs a warning, and the
                                                // value read is written as is.
                                                default:
                                                    Log.WarnFormat("ReturnConverter: Attribute processing: {0} operation unknown on record {1}, instance {2}, field {3}",
                                                        operation, row.FormNode, formOccurrence, targetField);
                                                    break;
                                            }
                                        }
                                        catch (Exception x)
                                        {
                                            Log.WarnFormat("ReturnConverter: Attribute processing: {0} operation cannot be performed for record {1}, instance {2}, field {3}:  {4} thrown: {5}",
                                                operation, row.FormNode, formOccurrence, targetField, x.GetType().Name, x.Message);
                                        }
                                    }

                                    if (debugReturnConverter)
                                    {
                                        Log.DebugFormat("Setting attribute {0} on occurrence {1} of {2} to '{3}'",
                                            targetField, formOccurrence, row.FormNode, formData);
                                    }
                                    // A null value leaves the attribute untouched.
                                    if (formData != null)
                                    {
                                        importReturn.SetAttribute(row.FormNode, formOccurrence, targetField, formData);
                                    }

                                }
                                else
                                {
                                    // double check and ensure we now have a record/form with the id in place and add our field.
                                    targetReturn.AddField(row.RecordId, formOccurrence, targetField, formData);

                                    // A $ACTIVITY sequence also sets the form's Activity attribute.
                                    if (formData != null && row.Sequence == "$ACTIVITY")
                                    {
                                        // The field is already added to the target; a $ACTIVITY
                                        // row also copies the value to the source form's Activity
                                        // attribute.
                                        importReturn.SetAttribute(row.FormNode, formOccurrence, "Activity", formData);
                                    }

                                    // Count empties
                                    if (string.IsNullOrWhiteSpace(formData))
                                    {
                                        // Counts consecutive blank values in this pass; any
                                        // non-blank value resets the count to zero.
                                        ++empties;
                                    }
                                    else
                                    {
                                        empties = 0;
                                    }
                                }
                            }
                            catch (Exception x)
                            {
                                // A failure on one value is logged with the return ID and the loop
                                // goes on, and formInstance still advances below.
                                Log.ErrorFormat("{0} thrown adding {2} {3} [{4}] to target return from {5} field {6} of return ID {7}:  {1}",
                                        x.GetType().Name, x, row.RecordId, formInstance, row.Sequence, row.FormNode, row.Field, importReturn.ReturnID);
                            }
                            // Advances once per value processed or failed, but not after a
                            // continue or break in the dash branch.
                            formInstance++;
                        } // end while reading loop of fields.
                    }

                    // Moves to the next sequence number; for a plain row with step 1 this takes
                    // startSequence from 0 to 1, past the end of 0, so the loop ends after one
                    // pass.
                    startSequence = startSequence + stepSequence;
                }

                // Map rows taking more than one second are flagged as long running in the debug
                // log.
                if (debugPerf)
                {
                    TimeSpan fieldTime = DateTime.Now - fieldStart;
                    if (fieldTime.TotalSeconds > 1.0)
                    {
                        Log.DebugFormat("ConvertReturn.Perf: ***LONG RUNNING PROCESS*** {0} seconds in map form {1} field {2} record {3} sequence {4}",
                            fieldTime.TotalSeconds, row.FormNode, row.Field, row.RecordId, row.Sequence);
                    }
                    else
                    {
                        Log.DebugFormat("ConvertReturn.Perf: {0} seconds in map form {1} field {2} record {3} sequence {4}",
                            fieldTime.TotalSeconds, row.FormNode, row.Field, row.RecordId, row.Sequence);
                    }
                }
            }  // loop to next map row.

            // Process post-conversion logic for form 8825
            if (importReturn.productType == ProductTypes.Business)
            {
                if (debugReturnConverter) { Log.Debug("ReturnConverter: Post-processing 8825 records for business return"); }
                // Business returns get one extra TargetReturn pass after all map rows are applied,
                // so it sees every field added for the 8825 records.
                targetReturn.PostProcess8825();
            }

            if (debugPerf)
            {
                Log.DebugFormat("ConvertReturn.Perf: Return {0} processed in {1} seconds", importReturn.ReturnID, (DateTime.Now - convRetStart).TotalSeconds);
            }

            // The rendered text is what ConvertAllReturns encrypts into one output line.
            return targetReturn.ToString();
        }
    }
}
