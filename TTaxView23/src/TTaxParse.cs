using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.IO;
using System.Runtime.CompilerServices;

namespace TTaxView23 {
    class TTaxParse
    {
        /// <summary>
        /// Both imports bind the same native entry point. The one called must match the process
        /// bitness, because a 32-bit process cannot load the x64 library or the reverse.
        /// </summary>
        [DllImport("TDecrypt.x86.dll", EntryPoint = "DecryptFileUTS2023", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int DecryptFileUTS2023x86([MarshalAs(UnmanagedType.VBByRefStr)] ref string sSrcFile, [MarshalAs(UnmanagedType.VBByRefStr)] ref string sDstFile);

        [DllImport("TDecrypt.x64.dll", EntryPoint = "DecryptFileUTS2023", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int DecryptFileUTS2023x64([MarshalAs(UnmanagedType.VBByRefStr)] ref string sSrcFile, [MarshalAs(UnmanagedType.VBByRefStr)] ref string sDstFile);

        public string SimpleParse(string sFile) {
            string functionReturnValue;
            try {
                // The decrypted copy is written beside the source with a .TMP_UTS extension. Load
                // deletes any such leftover files before it reads a folder.
                string sTempFile = Path.GetDirectoryName(Path.GetFullPath(sFile)) + @"\" + Path.GetFileNameWithoutExtension(sFile) + ".TMP_UTS";
                // Any stale output from an earlier run is removed first, so a decrypt that writes
                // nothing is not mistaken for fresh data.
                modConstants.CleanUpfile(sTempFile);
                if (IntPtr.Size == 4) {
                    DecryptFileUTS2023x86(ref sFile, ref sTempFile);
                }
                else if (IntPtr.Size == 8) {
                    DecryptFileUTS2023x64(ref sFile, ref sTempFile);
                }

                // If decryption produced no file, this read throws and the method returns an empty
                // string.
                var fileContent = System.IO.File.ReadAllBytes(sTempFile);
                modConstants.CleanUpfile(sTempFile);
                // Code page 1252 maps each byte to exactly one character, so bytes outside ASCII
                // are never rejected.
                functionReturnValue = System.Text.Encoding.GetEncoding(1252).GetString(fileContent);
            }
            catch (Exception ex) {
                ProjectData.SetProjectError(ex);
                functionReturnValue = string.Empty;
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Decrypts sFileName and regroups its "FORM.N,FIELD|VALUE" lines into per-form blocks: a
        /// header line, then tab-led "FIELD,VALUE" lines. Any failure returns null.
        /// </summary>
        public string Parse(string sFileName) {
            ProjectData.ClearProjectError();
            string functionReturnValue = default;
            string sFileContent;
            int i;
            string[] sLines;

            long lPipe;
            string sText = string.Empty;
            var xFormData = new StringBuilder();
            int iInstance = default;
            var xorder = new StringBuilder();
            string sform = string.Empty;
            string sMajor = string.Empty;
            string sTempFile = default;
            string sField = string.Empty;
            var oParents = new Dictionary<string, string>();

            try {
                sTempFile = Path.GetDirectoryName(Path.GetFullPath(sFileName)) + @"\" + Path.GetFileNameWithoutExtension(sFileName) + ".TMP_UTS";
                if (IntPtr.Size == 4) {
                    DecryptFileUTS2023x86(ref sFileName, ref sTempFile);
                }
                else if (IntPtr.Size == 8) {
                    DecryptFileUTS2023x64(ref sFileName, ref sTempFile);
                }

                sFileContent = System.Text.Encoding.GetEncoding(1252).GetString(System.IO.File.ReadAllBytes(sTempFile));
                if (Strings.Len(sFileContent) > 0) {
                    sLines = Strings.Split(sFileContent, "\r\n");

                    if (Strings.Len(Strings.Join(sLines, "")) > 0) {
                        int UB = Information.UBound(sLines, 1);
                        for (i = 0; i <= UB; i++) {

                            if (Strings.Len(sLines[i]) > 0) {
                                // Everything after the first "|" is the value; an empty or blank
                                // value becomes "1". A line with no "|" reuses the previous line's
                                // form and value.
                                lPipe = Strings.InStr(1, sLines[i], "|");
                                string sParentMult = string.Empty;
                                string sParentForm = string.Empty;
                                string sGrandparentMult = string.Empty;
                                string sGrandparentForm = string.Empty;
                                if (lPipe > 0) {
                                    sText = Strings.Mid(sLines[i], (int)lPipe + 1);
                                    switch (Strings.Len(Strings.Trim(sText))) {
                                        case 0: {
                                                sText = "1";
                                                break;
                                            }
                                    }

                                    // The number of comma parts decides the nesting: 2 is form
                                    // plus field, 3 adds a parent form, 4 adds a grandparent form.
                                    // The last part is always the field name.
                                    var sMajorMinor = Strings.Split(Strings.Left(sLines[i], (int)lPipe - 1), ",");
                                    if (sMajorMinor.Length == 2) {
                                        // no grandparent form, one header
                                        sField = sMajorMinor[1];
                                        var forms = Strings.Split(sMajorMinor[0], ".");
                                        sMajor = forms[0];
                                        // ToInteger throws on a non-numeric instance, which
                                        // abandons the whole file through the outer catch.
                                        iInstance = Conversions.ToInteger(forms[1]);
                                        // AACI instances are filed under AACG with the instance
                                        // shifted by one, so AACI.1 becomes AACG.2. The
                                        // grandparent case below applies the same shift.
                                        if ((sMajor ?? "") == "AACI") {
                                            sMajor = "AACG";
                                            iInstance += 1;
                                        }
                                    }
                                    else if (sMajorMinor.Length == 3) {
                                        // parent form and child form
                                        string[] parent = Strings.Split(sMajorMinor[0], ".");
                                        sParentForm = parent[0];
                                        sParentMult = parent[1];
                                        var forms = Strings.Split(sMajorMinor[1], ".");
                                        sMajor = forms[0];
                                        sField = sMajorMinor[2];
                                        sGrandparentForm = forms[0];
                                        iInstance = Conversions.ToInteger(forms[1]);
                                        sGrandparentMult = forms[1];
                                        // Records the parent of each child instance. Only the
                                        // first parent seen for a child key is kept.
                                        if (!oParents.ContainsKey(sGrandparentForm + "." + sGrandparentMult)) {
                                            oParents.Add(sGrandparentForm + "." + sGrandparentMult, sParentForm + "." + sParentMult);
                                        }
                                    }
                                    else if (sMajorMinor.Length == 4) {
                                        // grandparent, parent, and child forms
                                        var grandparentforms = Strings.Split(sMajorMinor[0], ".");
                                        sGrandparentForm = grandparentforms[0];
                                        sGrandparentMult = grandparentforms[1];
                                        if ((sGrandparentForm ?? "") == "AACI") {
                                            sGrandparentForm = "AACG";
                                            sGrandparentMult = Conversions.ToString(1 + Conversion.Val(grandparentforms[1]));

                                        }

                                        var parentforms = Strings.Split(sMajorMinor[1], ".");
                                        sParentForm = parentforms[0];
                                        sParentMult = parentforms[1];
                                        var forms = Strings.Split(sMajorMinor[2], ".");
                                        sMajor = forms[0];
                                        sField = sMajorMinor[3];
                                        iInstance = Conversions.ToInteger(forms[1]);
                                        // When the grandparent is AAEB and was recorded earlier as
                                        // a child, everything moves up one level: AAEB becomes the
                                        // parent and its recorded parent becomes the grandparent.
                                        if ((sGrandparentForm ?? "") == "AAEB") {
                                            string sParent = string.Empty;
                                            if (oParents.TryGetValue(sGrandparentForm + "." + sGrandparentMult, out sParent)) {
                                                var ParentChildForms = Strings.Split(sParent, ".");
                                                sParentForm = sGrandparentForm;
                                                sParentMult = sGrandparentMult;
                                                sGrandparentForm = ParentChildForms[0];
                                                sGrandparentMult = ParentChildForms[1];
                                            }
                                        }
                                    }
                                }

                                // A new block starts whenever form or instance changes. Lines from
                                // the same form that are not next to each other therefore produce
                                // repeated blocks.
                                if ((sform ?? "") != (sMajor + "." + iInstance.ToString())) {
                                    if (Strings.Len(xFormData.ToString()) > 0) {
                                        xorder.Append(xFormData.ToString());
                                    }

                                    xFormData = new StringBuilder();
                                    sform = sMajor + "." + iInstance.ToString();
                                    xFormData.Append(sform + "\r\n");
                                    // Grandparent lines are written only for AAGK forms; parent
                                    // lines are written for any form that has a parent. A
                                    // three-part line holds the form itself in sGrandparentForm, so
                                    // it has no grandparent.
                                    if (Strings.Len(sGrandparentForm) > 0 && (sMajor ?? "") == "AAGK" && (sGrandparentForm ?? "") != sMajor) {
                                        xFormData.Append("	GRANDPARENTFORM," + sGrandparentForm + "\r\n");
                                        xFormData.Append("	GRANDPARENTMULT," + sGrandparentMult + "\r\n");
                                    }

                                    if (Strings.Len(sParentForm) > 0) {
                                        xFormData.Append("	PARENTFORM," + sParentForm + "\r\n");
                                        xFormData.Append("	PARENTMULT," + sParentMult + "\r\n");
                                    }
                                }

                                xFormData.Append("	" + sField + "," + sText + "\r\n");
                            }
                        }
                    }
                }

                // The temp file is removed on both the normal path and the error path.
                modConstants.CleanUpfile(sTempFile);
                // The last block is flushed here because the loop only flushes when a new form
                // begins.
                if (Strings.Len(xFormData.ToString()) > 0) {
                    xorder.Append(xFormData.ToString());
                }

                functionReturnValue = xorder.ToString();
            }
            catch (Exception ex) {
                ProjectData.SetProjectError(ex);
                modConstants.CleanUpfile(sTempFile);
                ProjectData.ClearProjectError();
            }

            return functionReturnValue;
        }
    }
}
