/*
 * Opens a DICOM file through a native imaging library, changes or reads text tags, and writes a
 * new file. Each public operation re-runs DCInit, creates an element list, and fills it and a
 * meta-info struct from the input file. It then edits or reads elements looked up by tag and, for
 * edits, writes the list and the same meta-info to the output path. Every exit after the list is
 * created destroys it. Status codes other than ELEM_ERR_NONE and any managed exception both end
 * the operation with false.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using Dravonor.Synapse.Agent.CV.Helpers;


namespace AccuSoft.ImageTransport
{
    public class ITLib
    {
        #region Constants

        /// <summary>
        /// Every import below binds to this native library by file name, so it must be found on the
        /// process DLL search path when the first call runs.
        /// </summary>
        protected const string ImageTransportLibName = "dc_sdk_64.dll";
        /// <summary>
        /// Each native call returns a status code, and every check in this class treats only this
        /// value as success.
        /// </summary>
        public const int ELEM_ERR_NONE = 0;

        // Accusoft license information
        public const string usercode = "YOUR_USERCODE";
        /// <summary>
        /// Passed together with usercode to the native initialiser by the parameterless DCInit.
        /// </summary>
        public const string password = "YOUR_PASSWORD";



        #endregion  Constants


        #region Imports DLLs

        /// <summary>
        /// Kept private so callers go through the public DCInit wrapper, which also raises the
        /// file-size limit; both strings are marshalled as ANSI char pointers.
        /// </summary>
        [DllImport(ImageTransportLibName, EntryPoint = "DCInit")]
        private static extern int DCInit([MarshalAs(UnmanagedType.LPStr)]string usercode, [MarshalAs(UnmanagedType.LPStr)]string password);

        [DllImport(ImageTransportLibName, EntryPoint = "DCDirMaxFileSizeSet")]
        public static extern int DCDirMaxFileSizeSet(int fileSize);

        /// <summary>
        /// Fills elemList with a native handle that must later be released with DCElemListDestroy.
        /// </summary>
        [DllImport(ImageTransportLibName, EntryPoint = "DCElemListCreate")]
        public extern static int DCElemListCreate(ref DCObj elemList);

        [DllImport(ImageTransportLibName, EntryPoint = "DCElemListDestroy")]
        public extern static int DCElemListDestroy(ref DCObj elemList);

        /// <summary>
        /// Writes the list's elements and the meta-info to a new file; the meta-info read from the
        /// input is passed back unchanged.
        /// </summary>
        [DllImport(ImageTransportLibName, EntryPoint = "DCDirImageWrite")]
        public extern static int DCDirImageWrite(ref DCObj elemList, ref DCDirMetaInfo metaInfo, [MarshalAs(UnmanagedType.LPStr)] string fname);

        /// <summary>
        /// Fills both the element list and metaInfo; the callers use metaInfo.mediaSopClassUid to
        /// detect SR files.
        /// </summary>
        [DllImport(ImageTransportLibName, EntryPoint = "DCDirImageRead")]
        public extern static int DCDirImageRead(ref DCObj elemList, ref DCDirMetaInfo metaInfo, [MarshalAs(UnmanagedType.LPStr)] string fname);

        /// <summary>
        /// The tag packs group and element into one number, e.g. (0020,000D) becomes 0x0020000D,
        /// and elem receives a handle into the list.
        /// </summary>
        [DllImport(ImageTransportLibName, EntryPoint = "DCElemListElemGet")]
        public extern static int DCElemListElemGet(ref DCObj elemList, uint tag, ref DCObj elem);

        [DllImport(ImageTransportLibName, EntryPoint = "DCElemValueAddString")]
        public extern static int DCElemValueAddString(ref DCObj elem, [MarshalAs(UnmanagedType.LPStr)] string strg);

        [DllImport(ImageTransportLibName, EntryPoint = "DCElemValuesRemoveAll")]
        public extern static int DCElemValuesRemoveAll(ref DCObj elem);

        /// <summary>
        /// Copies the tag's value as ANSI text into strg, with strgLen giving the buffer length the
        /// library may use.
        /// </summary>
        [DllImport(ImageTransportLibName, EntryPoint = "DCElemListValueGetString", CharSet = CharSet.Ansi)]
        public extern static int DCElemListValueGetString(ref DCObj elemList, uint tag, StringBuilder strg, int strgLen);

        #endregion

        /// <summary>
        /// Runs native initialisation and then lifts the maximum file size to int.MaxValue; only
        /// the initialisation status is returned, so the result of the size call is not reported.
        /// </summary>
        public static int DCInit()
        {
            int status = DCInit(usercode, password);
            DCDirMaxFileSizeSet(int.MaxValue);
            return status;
        }


        /// <summary>
        /// Returns true only when the output file was written with the new modality, or when an SR
        /// input was copied unchanged. On a false return an output file may or may not exist,
        /// depending on where the failure happened.
        /// </summary>
        public static bool ResaveWithUpdateModalityTag(string filename, string filename_out, string modality)
        {
            try
            {
                DCInit();

                // get tag list of input file
                DCObj elemList = new DCObj();
                // From here on, every return path destroys elemList before leaving, so the native
                // list is freed whichever check fails.
                DCElemListCreate(ref elemList);

                // read input file
                DCDirMetaInfo dirMetaInfo = new DCDirMetaInfo();
                int status = DCDirImageRead(ref elemList, ref dirMetaInfo, filename);
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    DCElemListDestroy(ref elemList);
                    return false;
                }

                // Do not resave SR files.
                if (CVConstants.ComprehensiveSrSopClass.Contains(dirMetaInfo.mediaSopClassUid))
                {
                    // The list is freed before the copy. File.Copy without overwrite throws if
                    // filename_out already exists, and the catch below turns that into false.
                    DCElemListDestroy(ref elemList);
                    // Opt to simply copy the file
                    File.Copy(filename, filename_out);
                    return true;
                    
                }

                // Change the Modality tag (0008,0060) to new modality
                // get the element that contains the modality tag
                const uint Modality_Tag = 0x80060;
                // elem only refers into elemList; just the list is destroyed later, and no
                // separate release is made for the element.
                DCObj elem = new DCObj();
                status = DCElemListElemGet(ref elemList, Modality_Tag, ref elem);
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    DCElemListDestroy(ref elemList);
                    return false;
                }

                // clear the value
                DCElemValuesRemoveAll(ref elem);
                // add the new value string
                status = DCElemValueAddString(ref elem, modality);
                // If adding the string fails, the value has already been removed, but nothing is
                // written because the write only happens at the end.
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    DCElemListDestroy(ref elemList);
                    return false;
                }

                // write output file
                status = DCDirImageWrite(ref elemList, ref dirMetaInfo, filename_out);
                // Destroying before the status test means the list is freed on both the success
                // and failure paths of the write.
                DCElemListDestroy(ref elemList);
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    // error occurred while writing new file
                    return false;
                }

                return true;

            }
            catch (Exception)
            {
                // Covers managed failures such as a missing native library or a failed copy;
                // native status failures are handled by the checks above.
                return false;
            }
        }

        /// <summary>
        /// Same read-edit-write sequence as the modality method, but for two tags in turn. If
        /// either tag is absent or rejected, it returns false before any output is written. Unlike
        /// the modality method, there is no SR bypass.
        /// </summary>
        public static bool ResaveWithUpdatedStudyUIDAndAccessionTags(string filename, string filename_out, string studyUID, string accessionNumber)
        {
            try
            {
                DCInit();

                // get tag list of input file
                DCObj elemList = new DCObj();
                DCElemListCreate(ref elemList);

                // read input file
                DCDirMetaInfo dirMetaInfo = new DCDirMetaInfo();
                int status = DCDirImageRead(ref elemList, ref dirMetaInfo, filename);
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    DCElemListDestroy(ref elemList);
                    return false;
                }

                // Change the StudyInstanceUID tag (0020,000D) to new study UID
                const uint StudyInstanceUID_Tag = 0x0020000D;
                DCObj elemStudyUID = new DCObj();
                status = DCElemListElemGet(ref elemList, StudyInstanceUID_Tag, ref elemStudyUID);
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    DCElemListDestroy(ref elemList);
                    return false;
                }

                // clear the value
                DCElemValuesRemoveAll(ref elemStudyUID);
                // add the new value string StudyInstanceUID
                status = DCElemValueAddString(ref elemStudyUID, studyUID);
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    DCElemListDestroy(ref elemList);
                    return false;
                }

                // Change the AccessionNumber tag (0008,0050) to new accession number
                const uint AccessionNumber_Tag = 0x00080050;
                DCObj elemAccessionNumber = new DCObj();
                status = DCElemListElemGet(ref elemList, AccessionNumber_Tag, ref elemAccessionNumber);
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    DCElemListDestroy(ref elemList);
                    return false;
                }

                // clear the value
                DCElemValuesRemoveAll(ref elemAccessionNumber);
                // add the new value string AccessionNumber
                status = DCElemValueAddString(ref elemAccessionNumber, accessionNumber);
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    DCElemListDestroy(ref elemList);
                    return false;
                }

                // write output file
                status = DCDirImageWrite(ref elemList, ref dirMetaInfo, filename_out);
                DCElemListDestroy(ref elemList);
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    // error occurred while writing new file
                    return false;
                }

                return true;

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// On every false return, modality stays null; on true it holds the tag text read from the
        /// file.
        /// </summary>
        public static bool GetModalityOfImage(string filename, out string modality)
        {
            modality = null;
            try
            {
                DCInit();

                // get tag list of input file
                DCObj elemList = new DCObj();
                DCElemListCreate(ref elemList);

                // read input file
                DCDirMetaInfo dirMetaInfo = new DCDirMetaInfo();
                // The SR test below runs before this status is checked, so it looks at whatever
                // metaInfo holds after the read. Either branch returns false.
                int status = DCDirImageRead(ref elemList, ref dirMetaInfo, filename);

                // Do not read modality of SR files.  Not important tag in these file
                if (CVConstants.ComprehensiveSrSopClass.Contains(dirMetaInfo.mediaSopClassUid))
                {
                    DCElemListDestroy(ref elemList);
                    return false;

                }
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    DCElemListDestroy(ref elemList);
                    return false;
                }

                // The capacity of 20 is passed as the buffer length, so longer values cannot be
                // returned whole.
                StringBuilder modalityBuilder = new StringBuilder(20);
                // 0x80060 is the same Modality tag that ResaveWithUpdateModalityTag edits.
                status = DCElemListValueGetString(ref elemList, 0x80060, modalityBuilder, modalityBuilder.Capacity);
                if (status != ITLib.ELEM_ERR_NONE)
                {
                    DCElemListDestroy(ref elemList);
                    return false;
                }
                modality = modalityBuilder.ToString();

                DCElemListDestroy(ref elemList);

                return true;

            }
            catch (Exception)
            {
                return false;
            }
        }


    }
}
