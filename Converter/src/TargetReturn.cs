/*
 * Collects field values for one taxpayer identifier into output records and renders them as text
 * lines. Callers feed values through AddField, which normalises each record id, picks an
 * occurrence and merges the value into that record's sequence map according to an optional
 * operation. PostProcess8825 can then fold groups of four records with a given key prefix into the
 * first record of each group. ToString renders every record through TargetRecord.ToString, holding
 * activity-tagged records back and writing them last in activity-key order. All instances share
 * static debug flags and one logger.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using log4net;
using ConverterUtil;

#endregion

namespace Converter
{
    public class TargetReturn
    {
        #region Logging

        /// <summary>
        /// Static, so every instance writes to the same logger.
        /// </summary>
        private static ILog Log = LogManager.GetLogger("Converter");

        #endregion Logging

        #region Properties

        public string Tin { get; private set; }
        /// <summary>
        /// Keyed by the normalised 17-character record id, a pipe, and the occurrence, e.g. "ABC"
        /// with occurrence 1 becomes "ABC" padded to 12 plus "PG01 ", then "|1".
        /// </summary>
        private Dictionary<String, TargetRecord> Records { get; set; }
        /// <summary>
        /// Caches the occurrence offset per raw record id longer than 17 characters, so later
        /// fields for the same raw id land in the same record instead of recounting.
        /// </summary>
        private Dictionary<string, int> OccurrenceOffset { get; set; }
        /// <summary>
        /// Reflects the static flag, so once any constructor has switched debugging on it stays on
        /// for all instances.
        /// </summary>
        public static bool isDebug()
        {
            return debugTarget;
        }

        #endregion Properties

        #region Constructors
        public TargetReturn(string tin)
        {
            try
            {
                // A missing or unreadable setting throws and is ignored below; any value other
                // than "true" leaves debugging as it was.
                AppSettingsReader rdr = new AppSettingsReader();
                if ((string)rdr.GetValue("DebugConverter", typeof(string)) == "true")
                {
                    debugTarget = true;
                    debugTarget8825 = true;
                }
            }
            catch
            {
                // it's ok to do nothing.  we just will not enable debug
            }
            // The tin check comes after the config read, so debugging may already be enabled when
            // this throws.
            if (String.IsNullOrEmpty(tin))
            {
                throw new ArgumentNullException("tin", "Cannot be null or empty.");
            }

            Tin = tin;
            Records = new Dictionary<string, TargetRecord>();
            OccurrenceOffset = new Dictionary<String, int>();
        }
        #endregion

        #region Private variables
        /// <summary>
        /// Static initializers run in textual order, so this is set before the initializer below
        /// reads it.
        /// </summary>
        private static bool debugTarget = false;
        /// <summary>
        /// Starts from debugTarget; the constructor turns both on together.
        /// </summary>
        private static bool debugTarget8825 = debugTarget;

        #endregion

        #region External manipulation methods
        /// <summary>
        /// Nothing happens for a null or empty value: no record is created and no sequence is
        /// changed.
        /// </summary>
        public void AddField(string recordId, int occurrence, string seq_op, string value)
        {
            if (String.IsNullOrEmpty(recordId)) { throw new ArgumentNullException("recordId", "Cannot be null or empty."); }
            if (String.IsNullOrEmpty(seq_op)) { throw new ArgumentNullException("seq", "Cannot be null or empty."); }
            if (occurrence <= 0) { throw new ArgumentOutOfRangeException("occurrence", occurrence, "Occurrence must be greater than 0."); }

            if (debugTarget) { Log.DebugFormat("TargetReturn.AddField: record '{0}' occurrence {1} sequence/operation '{2}' value '{3}'", recordId, occurrence, seq_op, value); }
            string seq;
            string operation = null;
            // The sequence part is zero-padded to four characters and anything after the first
            // comma is the operation, e.g. "12,add" gives sequence "0012" and operation "ADD";
            // "$ACTIVITY" is already longer than four characters and stays unchanged.
            string[] seq_parse = seq_op.Split(',');
            seq = seq_parse[0].PadLeft(4, '0');
            if (seq_parse.Length > 1)
            {
                operation = seq_parse[1].ToUpper().Trim();
            }

            string recordKey;
            if (recordId.Length > 17)
            {
                // special handling for records where recordid is longer than 17 characters
                // occurrence doesn't have meaning, 
                // this is basically used for PRO.FORM TSUB (3116) records
                // so that multiple 17-character key records map to the same output txt record
                // and are separated by form indicator (CTL columns 13-16)
                int occurrenceOffset = 0;
                // The first 17 characters become the record id; the offset counts the records
                // already present under that prefix. E.g. a first long id finds none and keeps
                // occurrence 1, while a second long id sharing the same 17 characters finds one
                // and becomes occurrence 2.
                string realId = recordId.Left(17);
                if (OccurrenceOffset.Keys.Contains(recordId))
                {
                    occurrenceOffset = OccurrenceOffset[recordId];
                    if (debugTarget) { Log.DebugFormat("TargetReturn.AddField: Retrieved occurrence offset of {0} for record {1}.", occurrenceOffset, recordId); }
                }
                else
                {
                    foreach (string key in Records.Keys)
                    {
                        if (key.StartsWith(realId))
                        {
                            occurrenceOffset++;
                        }
                    }
                    // Stored even when zero, so later fields for this raw id reuse the same offset
                    // even after more records with the prefix have been created.
                    OccurrenceOffset[recordId] = occurrenceOffset;
                    if (debugTarget) { Log.DebugFormat("TargetReturn.AddField: Computed occurrence offset of {0} for record {1}.", occurrenceOffset, recordId); }
                }
                occurrence = occurrence + occurrenceOffset;
                recordId = realId;
            }
            else if (recordId.Length <= 12)
            {
                // pad short record id's to 12 characters and add the page
                recordId = recordId.PadRight(12) + "PG01 ";
            }
            else
            {
                // pad 17 character id's on the right
                recordId = recordId.PadRight(17);
            }

            recordKey = recordId + "|" + occurrence.ToString();

            // IFEXISTS only stops a record from being created; when the record already exists the
            // value is merged as usual.
            if (!Records.ContainsKey(recordKey) && !String.IsNullOrEmpty(value))
            {
                if (!String.IsNullOrEmpty(operation) && operation.ToUpper().Contains("IFEXISTS"))
                {
                    if (debugTarget) { Log.DebugFormat("TargetReturn.AddField: NOT Creating record for id '{0}', occurrence {1} because of IFEXISTS clause in operation {2}.", recordId, occurrence, operation); }
                    return;
                }

                if (debugTarget) { Log.DebugFormat("TargetReturn.AddField: Creating record for id '{0}', occurrence {1}.", recordId, occurrence); }
                Records[recordKey] = new TargetRecord(recordId, occurrence);
            }
            if (!String.IsNullOrEmpty(value))
            {
                // When the sequence already exists, the operation decides how the new value
                // combines with the old one.
                if (Records[recordKey].Sequences.ContainsKey(seq))
                {
                    if (debugTarget) { Log.DebugFormat("TargetReturn.AddField: Sequence '{0}' already exists.  Perform operations as required", seq); }
                    if (!String.IsNullOrEmpty(operation) && (operation == "SPC" || operation == "SPACE"))
                    {
                        // SPC joins with one space, and a blank existing value is simply replaced.
                        string current = Records[recordKey].Sequences[seq].TrimEnd();
                        if (string.IsNullOrWhiteSpace(current))
                        {
                            Records[recordKey].Sequences[seq] = value;
                        }
                        else
                        {
                            Records[recordKey].Sequences[seq] = current + " " + value;
                        }

                        return;
                    }
                    else if (!String.IsNullOrEmpty(operation) && (operation == "ADD"))
                    {
                        if (debugTarget) { Log.Debug("TargetReturn.Addfield: Adding new value to existing value"); }
                        string current = Records[recordKey].Sequences[seq].Trim();

                        try
                        {
                            // If Util.Add throws, only a warning is logged and the old value is
                            // kept; ADD, SUB and PCT then reach the end of the method without an
                            // explicit return.
                            Records[recordKey].Sequences[seq] = Util.Add(current, value);
                        }
                        catch (Exception e)
                        {
                            Log.WarnFormat("TargetReturn.AddField: ADD operation cannot be performed for record {0}, field {1}: {2}: {3}", recordId, seq, e.GetType().Name, e.Message);
                        }
                    }
                    else if (!String.IsNullOrEmpty(operation) && (operation == "SUB" || operation == "SUBTRACT"))
                    {
                        if (debugTarget) { Log.Debug("TargetReturn.Addfield: Subtracting new value from existing value"); }
                        string current = Records[recordKey].Sequences[seq].Trim();

                        try
                        {
                            Records[recordKey].Sequences[seq] = Util.Subtract(current, value);
                        }
                        catch (Exception e)
                        {
                            Log.WarnFormat("TargetReturn.AddField: SUB operation cannot be performed for record {0}, field {1}: {2}: {3}", recordId, seq, e.GetType().Name, e.Message);
                        }
                    }
                    else if (!String.IsNullOrEmpty(operation) && (operation == "PCT" || operation == "PERCENT"))
                    {
                        if (debugTarget) { Log.Debug("TargetReturn.AddField: Multiplying existing value by incoming percentage."); }
                        string current = Records[recordKey].Sequences[seq].Trim();

                        try
                        {
                            Records[recordKey].Sequences[seq] = Util.Percent(current, value);
                        }
                        catch (Exception e)
                        {
                            Log.WarnFormat("TargetReturn.AddField: PERCENT operation cannot be performed for record {0}, field {1}: {2}: {3}", recordId, seq, e.GetType().Name, e.Message);
                        }
                    }
                    else if (!String.IsNullOrEmpty(operation) && (operation == "REP" || operation.StartsWith("REPLACE")))
                    {
                        if (debugTarget) { Log.Debug("TargetReturn.AddField: Replacing existing value"); }
                        Records[recordKey].Sequences[seq] = value;
                        return;
                    }
                    else if (!String.IsNullOrEmpty(operation) && (operation == "CLR" || operation == "CLEAR"))
                    {
                        // The sequence is removed only when a non-blank value comes with CLEAR; a
                        // whitespace-only value leaves it in place.
                        if (!String.IsNullOrWhiteSpace(value))
                        {
                            if (debugTarget) { Log.Debug("TargetReturn.AddField: Clearing existing value"); }
                            Records[recordKey].Sequences.Remove(seq);
                            return;
                        }
                    }
                    else
                    {
                        if (debugTarget) { Log.Debug("TargetReturn.AddField: Appending to existing value"); }
                        // With no operation, or an unrecognised one, the value is concatenated
                        // with no separator.
                        Records[recordKey].Sequences[seq] += value;
                        return;
                    }
                }
                else
                {
                    // CLEAR on a sequence that does not exist yet stores nothing.
                    if (!String.IsNullOrEmpty(operation) && (operation == "CLR" || operation == "CLEAR"))
                    {
                        if (debugTarget) { Log.DebugFormat("TargetReturn.AddField: Sequence '{0}' does not exist. CLEAR specified.  Not adding.", seq); }
                        return;
                    }

                    if (debugTarget) { Log.DebugFormat("TargetReturn.AddField: Sequence '{0}' does not exist. Adding.", seq); }
                    Records[recordKey].Sequences[seq] = value;
                }
            }
        }

        public override string ToString()
        {
            StringBuilder contents = new StringBuilder(1500);

            if (debugTarget) { Log.Debug("TargetReturn.ToString() called"); }

            // sort by special activity keys, if there are any such
            SortedList<string, TargetRecord> activityRecs = new SortedList<string, TargetRecord>();

            foreach (TargetRecord rec in Records.Values)
            {
                // Records with no sequences, or whose id starts with "$", are never written.
                if (rec.Sequences.Count == 0 || rec.RecordId.StartsWith("$")) { continue; }

                // A record with a $ACTIVITY sequence is held back, so it is written after all
                // other records in sorted activity-key order.
                if (rec.Sequences.ContainsKey("$ACTIVITY"))
                {
                    string activityKey = rec.Sequences["$ACTIVITY"];
                    // Records whose activity equals Util.DO_NOT_MAP are dropped from the output
                    // entirely.
                    if (activityKey == Util.DO_NOT_MAP)
                    {
                        if (debugTarget)
                        {
                            Log.DebugFormat("TargetReturn.ToString: Record '{0}' Activity is 'Util.DO_NOT_MAP', skipping... {1}", rec.RecordId, activityKey);
                        }
                    }
                    else
                    {
                        if (debugTarget)
                        {
                            Log.DebugFormat("TargetReturn.ToString: Skipping record {0} for activity {1}.  This will be processed later.", rec.RecordId, activityKey);
                        }
                        if (activityRecs.Keys.Contains(activityKey))
                        {
                            // A repeated activity key gets three spaces and the current list count
                            // appended so the SortedList keys stay unique, e.g. a second "B" with
                            // three entries already held becomes "B   3" and sorts just after "B".
                            activityRecs.Add(activityKey + "   " + activityRecs.Count.ToString(), rec);
                        }
                        else
                        {
                            activityRecs.Add(activityKey, rec);
                        }
                    }
                }
                else
                {
                    // Other records come out in Dictionary enumeration order; a null result means
                    // the record was too short and is skipped.
                    string rt = rec.ToString(Tin);
                    if (rt != null)
                    {
                        Log.DebugFormat("TargetReturn.ToString: Adding record {0}, occurrence {1}", rec.RecordId, rec.Occurrence);
                        contents.Append(rt);
                        // Each record ends in a newline; TargetRecord.ToString turns embedded line
                        // breaks into spaces, so each record fills one line.
                        contents.Append("\n");
                    }
                }
            }

            if (debugTarget)
            {
                Log.Debug("TargetReturn.ToString: Now processing activity records");
            }
            foreach (KeyValuePair<string, TargetRecord> activityRec in activityRecs)
            {
                string rt = activityRec.Value.ToString(Tin);
                if (rt != null)
                {
                    Log.DebugFormat("TargetReturn.ToString: Adding record {0}, occurrence {1} for activity {2}.", activityRec.Value.RecordId, activityRec.Value.Occurrence, activityRec.Key);
                    contents.Append(rt);
                    contents.Append("\n");
                }
            }
            return contents.ToString();
        }

        public void PostProcess8825()
        {
            if (debugTarget8825) { Log.Debug("PostProcess8825: Processing all 8825 records"); }
            // Only records whose key begins with this exact prefix are considered; their sequences
            // are changed but no keys are added or removed while enumerating.
            foreach (string key in this.Records.Keys.Where(listitem => listitem.StartsWith("ACT     6   PG01")))
            {
                int occurrence = -1;
                if (debugTarget8825) { Log.DebugFormat("PostProcess8825: Processing record '{0}'", key); }
                string[] KeyParts = key.Split('|');
                if (KeyParts.Count() < 2)
                {
                    if (debugTarget8825) { Log.DebugFormat("PostProcess8825: Record {0} does not have pipe | character... skipping", key); }
                    continue;
                }

                if (!int.TryParse(KeyParts[1], out occurrence))
                {
                    Log.WarnFormat("PostProcess8825: Error parsing occurrence {0} in record {1}", KeyParts[1], key);
                    continue;
                }

                // Occurrences become zero-based so that each group of four starts at a multiple of
                // 4; the first record of each group (occurrence 1, 5, 9 …) is the main record and
                // is left as it is.
                occurrence--;
                if (occurrence % 4 == 0)
                {
                    // main record
                    if (debugTarget8825) { Log.DebugFormat("PostProcess8825: skipping main record {0} for {1}", occurrence, key); }
                    continue;
                }

                // Worked example: occurrence 3 becomes 2, giving offset2000 160, offset1000 4 and
                // main occurrence 1, so "0110" is copied to "0270" and "grp1" to "grp5" in record
                // "|1".
                int offset2000 = (occurrence % 4) * 80;
                int offset1000 = (occurrence % 4) * 2;
                int mainRecOcc = (occurrence / 4) * 4 + 1;

                string mainRecKey = KeyParts[0] + "|" + mainRecOcc.ToString();
                if (debugTarget8825) { Log.DebugFormat("PostProcess8825: item {0} processing into main record {1} with offset {2}", key, mainRecKey, offset2000); }
                if (!Records.Keys.Contains(mainRecKey))
                {
                    if (debugTarget8825) { Log.DebugFormat("PostProcess8825: Cannot locate main record '{0}' for item {1}", mainRecKey, key); }
                    continue;
                }

                // Only these sequences are moved; any other sequence stays on the item record.
                List<String> seqKeys = new List<string> { "grp1", "grp2", "0100", "0110", "0120", "0130", "0140", "0150", "9100", "9102", "9110", "9120", "9130" };
                foreach (string seqKey in seqKeys)
                {
                    string mainRecSeqKey;
                    if (seqKey.StartsWith("grp"))
                    {
                        mainRecSeqKey = "grp" + (seqKey.Right(1).ToInt() + offset1000).ToString();
                    }
                    else
                    {
                        mainRecSeqKey = (seqKey.ToInt() + offset2000).ToString("0000");
                    }
                    if (Records[key].Sequences.ContainsKey(seqKey))
                    {
                        if (debugTarget8825) { Log.DebugFormat("PostProcess8825: copying sequence {0} to {1} for record {2} into record {3}", seqKey, mainRecSeqKey, key, mainRecKey); }
                        string seqVal = Records[key].Sequences[seqKey];
                        // Dictionary.Add throws if the main record already holds the target
                        // sequence.
                        Records[mainRecKey].Sequences.Add(mainRecSeqKey, seqVal);
                        // "0100" and "9100" are copied but also kept on the item record; the rest
                        // are removed after copying.
                        if (seqKey != "0100" && seqKey != "9100")
                        {
                            Records[key].Sequences.Remove(seqKey);
                        }
                    }
                }

            }
            if (debugTarget8825) { Log.Debug("PostProcess8825: Done processing 8825 records"); }

        }
        #endregion External manipulation methods

        #region Target Record subclass
        /// <summary>
        /// Nested so it can share the outer class's static logger and debug flag.
        /// </summary>
        private class TargetRecord
        {
            #region Properties
            public string RecordId { get; private set; }
            public int Occurrence { get; private set; }
            /// <summary>
            /// Keys are four-character sequence numbers, "$"-prefixed control entries, or
            /// "#"-prefixed keys resolved at render time; values are the raw text.
            /// </summary>
            public Dictionary<string, string> Sequences { get; private set; }
            #endregion

            #region Constructors
            public TargetRecord(string recordId, int occurrence)
            {
                RecordId = recordId;
                Occurrence = occurrence;
                Sequences = new Dictionary<string, string>();
            }

            #endregion

            #region Methods

            public string ToString(string Tin)
            {
                return ToString(Tin, Occurrence);
            }
            /// <summary>
            /// Builds "nnnn****", the 17-character id, the tin, a space and the occurrence, then
            /// each written sequence as "[key]value", ends with "#" and finally replaces "nnnn"
            /// with the total length.
            /// </summary>
            public string ToString(string Tin, int occurrence)
            {
                StringBuilder sb = new StringBuilder(1500);
                string forceKey = null;

                if (debugTarget) { Log.DebugFormat("TargetRecord.ToString() called record {0} occurrence {1}", RecordId, occurrence); }
                // This rewrites RecordId itself with the same padding AddField uses; PadRight
                // never shortens, so the next step cuts ids over 17 characters down to 17.
                if (RecordId.Length <= 12)
                {
                    RecordId = RecordId.PadRight(12) + "PG01 ";
                }
                else
                {
                    RecordId = RecordId.PadRight(17);
                }

                if (RecordId.Length > 17)
                {
                    RecordId = RecordId.Left(17);
                }
                sb.Append("nnnn****")
                    .Append(RecordId)
                    .Append(Tin)
                    .Append(" ");

                // For records whose id holds either of these texts, Util.TAX_YEAR followed by "12
                // " takes the place of the seven-digit occurrence.
                if (RecordId.Contains("PRO   0000") || RecordId.Contains("RET   1040"))
                {
                    // certain records have fixed occurrence numbers
                    sb.Append(Util.TAX_YEAR).Append("12 ");
                }
                else
                {
                    sb.Append(occurrence.ToString("0000000"));
                }

                foreach (KeyValuePair<string, string> sequenceEntry in Sequences)
                {
                    // to save heaps of grief, trim off the seq values appended to this function
                    string sequence = sequenceEntry.Value.Trim();
                    // Any $FORCE entry with a non-blank value keeps the record from being dropped
                    // by the length check below.
                    if (sequenceEntry.Key.StartsWith("$FORCE"))
                    {
                        forceKey = sequenceEntry.Value;
                    }
                    // keys that start with $ probably aren't meant to be written out
                    if (!sequenceEntry.Key.StartsWith("$") && !(String.IsNullOrEmpty(sequence)))
                    {
                        string outKey;
                        // For "#" keys, the output key comes from a function chosen by record id
                        // and the letters after "#", applied to the trailing number.
                        if (sequenceEntry.Key.StartsWith("#"))
                        {
                            // need to interpret the value
                            string poundKey = RecordId.Left(12).Trim();
                            // Runs of spaces collapse to one, e.g. an id starting "ABC   12    "
                            // becomes "ABC 12"; key "#X5" then gives letters "X", number 5 and
                            // lookup key "ABC 12 X".
                            while (poundKey.Contains("  ")) { poundKey = poundKey.Replace("  ", " "); }
                            string poundLetters;
                            int poundNumber;
                            // The key may carry one to three non-numeric characters followed by
                            // digits; any other form is logged as an error and that sequence is
                            // left out.
                            if (!sequenceEntry.Key.Substring(1, 1).IsNumeric() && sequenceEntry.Key.Substring(2).IsNumeric())
                            {
                                poundLetters = sequenceEntry.Key.Substring(1, 1);
                                poundNumber = int.Parse(sequenceEntry.Key.Substring(2));
                            }
                            else if (!sequenceEntry.Key.Substring(1, 2).IsNumeric() && sequenceEntry.Key.Substring(3).IsNumeric())
                            {
                                poundLetters = sequenceEntry.Key.Substring(1, 2);
                                poundNumber = int.Parse(sequenceEntry.Key.Substring(3));
                            }
                            else if (!sequenceEntry.Key.Substring(1, 3).IsNumeric() && sequenceEntry.Key.Substring(4).IsNumeric())
                            {
                                poundLetters = sequenceEntry.Key.Substring(1, 3);
                                poundNumber = int.Parse(sequenceEntry.Key.Substring(4));
                            }
                            else
                            {
                                Log.ErrorFormat("TargetReturn.ToString:  Item {0} [{1}] # processing: invalid sequence value", RecordId, sequenceEntry.Key);
                                continue;
                            }
                            poundKey = poundKey + " " + poundLetters;
                            if (debugTarget) { Log.DebugFormat("TargetReturn.ToString:  Item {0} [{1}] # processing: Looking up dictionary function {2}", poundKey, sequenceEntry.Key, poundKey); }
                            string poundSeq;
                            if (Xlink.PoundDict.ContainsKey(poundKey))
                            {
                                poundSeq = Xlink.PoundDict[poundKey](poundNumber);
                            }
                            else
                            {
                                if (debugTarget) { Log.DebugFormat("TargetReturn.ToString:  Item {0} [{1}] # processing: dictionary key of {2} not defined, using default AUTOB64.", RecordId, sequenceEntry.Key, poundKey); }
                                // When PoundDict has no entry for the lookup key, Xlink.AUTOB64 is
                                // applied to the number instead.
                                poundSeq = Xlink.AUTOB64(poundNumber);
                            }
                            // A null or empty result from the function leaves that sequence out.
                            if (String.IsNullOrEmpty(poundSeq))
                            {
                                if (debugTarget) { Log.WarnFormat("TargetReturn.ToString:  Item {0} [{1}] # processing: Function {2}({3} returned '{4}', skipping!", RecordId, sequenceEntry.Key, poundKey, poundNumber, poundSeq ?? "<NULL>"); }
                                continue;
                            }
                            outKey = poundLetters + poundSeq;
                            if (debugTarget) { Log.DebugFormat("TargetReturn.ToString:  Item {0} [{1}] # processing: Function {2}({3} returned '{4}', creating sequence {5}", RecordId, sequenceEntry.Key, poundKey, poundNumber, poundSeq ?? "<NULL>", outKey); }
                        }
                        else
                        {
                            // normal key
                            outKey = sequenceEntry.Key;
                        }

                        // Output keys longer than four characters are truncated to four, including
                        // letters plus the function result.
                        sb.Append("[")
                            .Append(outKey.Left(4))
                            .Append("]")
                            .Append(sequence);
                    }
                }
                // With a 9-character tin the header alone is 42 characters, so a record with no
                // written sequence falls below 45 and returns null unless it holds that text or a
                // $FORCE value.
                if (sb.Length < 45 && !sb.ToString().Contains("ACT     0   PG01") && String.IsNullOrWhiteSpace(forceKey))
                {
                    if (debugTarget) { Log.DebugFormat("TargetRecord.ToString: Skipping short record: '{0}'", sb.ToString(), forceKey); }
                    return null;
                }
                sb.Append("#");
                //make sure nothing besides use of spaces
                sb.Replace("\r\n", " ");
                sb.Replace('\r', ' ');
                sb.Replace('\n', ' ');
                sb.Replace('\t', ' ');
                sb.Replace('\0', ' ');
                // The length is taken after the "#" and the replacements and zero-padded to four
                // digits, e.g. a 120-character record starts with "0120"; the replaced span always
                // holds four characters.
                sb.Replace("nnnn", sb.Length.ToString("000#"), 0, 4);
                return sb.ToString();
            }
            #endregion Methods
        }
        #endregion
    }
}
