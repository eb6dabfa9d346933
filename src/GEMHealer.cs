/*
 * Wraps two native libraries, a PKCS#11 module and a card-healing module, and exposes analyze and
 * heal calls on a smart card. The caller must call Initialize first: it loads both libraries by
 * path, binds their exported functions to delegates, and calls C_Initialize. The public card
 * methods check the _initialized flag, call the bound delegates, and report failures as
 * PKCS#11-style uint codes rather than exceptions. Uninitialize releases both modules. It calls
 * C_Finalize only when this instance's own C_Initialize returned CKR_OK.
 */
using System;
using System.Runtime.InteropServices;

namespace HSGEMHealV2
{
    /// <summary>
    /// Custom result codes in the 0x89000000 range, above the PKCS#11 vendor-defined base of
    /// 0x80000000, so they cannot collide with the standard CKR_ values used below.
    /// </summary>
    public enum GEMResult : uint
    {
        CKR_P11_NOT_FOUND       = 0x89000001,
        CKR_SLOT_NAME_INVALID   = 0x89000002,
        CKR_WRONG_CARD_TYPE     = 0x89000003,
        CKR_INVALID_CERTIFICATE = 0x89000004,
        CKR_NO_AUTH_CERTIFICATE = 0x89000005,
        CKR_NO_PIN_SPECIFIED    = 0x89000006,
    }

    /// <summary>
    /// Holds two native module handles and the delegates bound from them. Initialize, the card
    /// methods and Uninitialize all read and reset the same fields, so calls on one instance must
    /// not overlap.
    /// </summary>
    public class GEMHealer
    {
        // Delegates
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint GemAnalyzeCardPtr(
            string szSlotName,
            string szPIN,
            ref int piCardModified);

        /// <summary>
        /// Same native shape as GemAnalyzeCardPtr: the strings are marshalled as ANSI char pointers
        /// by default, and the ref int passes a pointer the native side writes through.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint GemHealCardPtr(
            string szSlotName,
            string szPIN,
            ref int piCardModified);

        /// <summary>
        /// Bound to the PKCS#11 C_Initialize export. Passing IntPtr.Zero gives a NULL argument, so
        /// the library uses its default locking behaviour.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint C_InitializePtr(IntPtr initArgs);
        /// <summary>
        /// PKCS#11 requires pReserved to be NULL, so callers always pass IntPtr.Zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate uint C_FinalizePtr(IntPtr pReserved);

        // Member variables
        private GemAnalyzeCardPtr GemAnalyzeCardDelegate = null;
        private GemHealCardPtr GemHealDelegate = null;

        /// <summary>
        /// Stay null until InitPKCS11Library succeeds, so C_FinalizeDelegate may be invoked only
        /// while _hGCModule is non-zero.
        /// </summary>
        private C_InitializePtr  C_InitializeDelegate = null;
        private C_FinalizePtr    C_FinalizeDelegate = null;

        /// <summary>
        /// Set only when C_Initialize returned CKR_OK. If the library reported 0x191 (already
        /// initialized), this stays false, and Uninitialize then leaves that initialization in
        /// place.
        /// </summary>
        private bool _weInitalised = false;
        /// <summary>
        /// Set only after both libraries are bound and C_Initialize has been accepted. The card
        /// methods refuse to run with code 0x190 while it is false.
        /// </summary>
        private bool _initialized = false;

        private const uint CKR_OK = 0;
        /// <summary>
        /// Standard PKCS#11 code that C_Initialize returns when the library was already initialized
        /// in this process. Initialize treats it as success.
        /// </summary>
        private const uint CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x191;

        /// <summary>
        /// Default to empty. One of the two constructors must fill them, or Initialize fails at its
        /// File.Exists checks.
        /// </summary>
        private string  _GEMPKCS11DLLPath = string.Empty;
        private string  _GEMHealDLLPath = string.Empty;
        /// <summary>
        /// Native module handles: GC for the PKCS#11 library, GH for the heal library. IntPtr.Zero
        /// means not loaded, and every free path tests for that first.
        /// </summary>
        private IntPtr  _hGCModule = IntPtr.Zero;
        private IntPtr  _hGHModule = IntPtr.Zero;

        /// <summary>
        /// Picks the default install folder from operating system bitness. On a 64-bit OS it points
        /// at the 32-bit Program Files (x86) tree.
        /// </summary>
        public GEMHealer()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                _GEMPKCS11DLLPath = "C:\\Program Files (x86)\\Gemalto\\Classic Client\\BIN\\gclib.dll";
                _GEMHealDLLPath = "C:\\Program Files (x86)\\Gemalto\\Classic Client\\BIN\\gemheal.dll";
            }
            else
            {
                _GEMPKCS11DLLPath = "C:\\Program Files\\Gemalto\\Classic Client\\BIN\\gclib.dll";
                _GEMHealDLLPath = "C:\\Program Files\\Gemalto\\Classic Client\\BIN\\gemheal.dll";
            }
        }

        /// <summary>
        /// Validates both paths at once and throws rather than returning false. The files are
        /// checked again in Initialize, because they could disappear between construction and use.
        /// </summary>
        public GEMHealer(string pkcs11LibraryPath, string gemHealPath)
        {
            if (string.IsNullOrWhiteSpace(pkcs11LibraryPath))
            {
                throw new Exception("PKCS#11 library Path argument is invalid");
            }
            if (string.IsNullOrWhiteSpace(gemHealPath))
            {
                throw new Exception("GemHeal library Path argument is invalid");
            }

            if (!System.IO.File.Exists(pkcs11LibraryPath))
            {
                throw new Exception("GemHeal library does not exists");
            }
            if (!System.IO.File.Exists(gemHealPath))
            {
                throw new Exception("GemHeal library does not exists");
            }

            _GEMPKCS11DLLPath = pkcs11LibraryPath;
            _GEMHealDLLPath = gemHealPath;
        }


        /// <summary>
        /// Returns true on success or when already initialized. On any failure it calls
        /// Uninitialize, which releases whatever was loaded, and returns false.
        /// </summary>
        public bool Initialize()
        {
            bool retValue = false;
            try
            {
                // The file checks run before the _initialized check. A missing file therefore
                // returns false even on an instance that is already initialized.
                if (!System.IO.File.Exists(_GEMPKCS11DLLPath))
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn("Gemalto PKCS#11 Library does not exist.");
                    return false;
                }
                if (!System.IO.File.Exists(_GEMHealDLLPath))
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn("Gemalto Gem Heal Library does not exist.");
                    return false;
                }

                if(_initialized)
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn("GEM Heal environment already initialized!");
                    return true;
                }


                // The PKCS#11 library must be bound first, because C_InitializeDelegate comes from
                // it. Each Init helper frees its own module and zeroes the handle on failure, so
                // the Uninitialize call in the catch block does not free it twice.
                retValue = InitPKCS11Library();
                if (!retValue)
                {
                    throw new Exception("Failed to initialize the PKCS#11 library");
                }

                retValue = InitGEMHeal();
                if (!retValue)
                {
                    throw new Exception("Failed to initialize the Gem Heal library");
                }


                // C_Initialize method
                uint error = C_InitializeDelegate(IntPtr.Zero);
                // Any code other than 0 or 0x191 aborts. For example, 0x5 throws, and the catch
                // block unloads both modules.
                if (error != CKR_OK && error != CKR_CRYPTOKI_ALREADY_INITIALIZED)
                {
                    throw new Exception("C_Initialize failed. Error Code: 0x" + error.ToString("X8"));
                }
                else if(error == CKR_CRYPTOKI_ALREADY_INITIALIZED)
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn("Cryptoki environment is already initailized");
                }
                else if(error == CKR_OK)
                {
                    // Recording ownership here is what lets Uninitialize decide whether C_Finalize
                    // belongs to this instance.
                    _weInitalised = true;
                }

                retValue = true;
                _initialized = true;
            }
            catch (Exception ex)
            {
                retValue = false;
                Uninitialize();
                NLog.LogManager.GetCurrentClassLogger().Error("Exception occurred: " + ex.Message);
            }
            return retValue;
        }

        /// <summary>
        /// Can be called repeatedly or on a never-initialized instance. The zero-handle checks skip
        /// what is not loaded, and the finally block always clears the handles and both flags, even
        /// if freeing throws.
        /// </summary>
        public bool Uninitialize()
        {
            bool retValue = false;
            try
            {
                // The heal module is released before the PKCS#11 module is finalized and freed.
                if (_hGHModule != IntPtr.Zero)
                {
                    HSUtils.Utilities.freeLibrary(_hGHModule);
                }
                if (_hGCModule != IntPtr.Zero)
                {
                    // C_Finalize must run while the module is still loaded, so it comes before
                    // freeLibrary. A non-OK result is only logged and does not stop the unload.
                    if(_weInitalised)
                    {
                        uint error = C_FinalizeDelegate(IntPtr.Zero);
                        if (error != CKR_OK)
                        {
                            NLog.LogManager.GetCurrentClassLogger().Warn("C_Finalize failed. Error code: " + error.ToString("X8"));
                        }
                    }

                    HSUtils.Utilities.freeLibrary(_hGCModule);
                }
                retValue = true;
            }
            catch (Exception ex)
            {
                retValue = false;
                NLog.LogManager.GetCurrentClassLogger().Error("Exception occurred: " + ex.Message);
            }
            finally
            {
                _hGHModule = IntPtr.Zero;
                _hGCModule = IntPtr.Zero;

                _weInitalised = false;
                _initialized = false;
            }
            return retValue;
        }

        /// <summary>
        /// Reports the same flag the card methods check. It becomes false again after any
        /// Uninitialize call.
        /// </summary>
        public bool Initalized
        {
            get
            {
                return _initialized;
            }
        }

        /// <summary>
        /// Returns 7 for a blank reader name or PIN and 0x190 when not initialized. Otherwise it
        /// returns the native code unchanged, and piCardModified is whatever the native call wrote.
        /// </summary>
        public uint GemAnalyzeCard(string SzReaderName, string szPIN, ref int piCardModified)
        {
            uint retValue = CKR_OK;
            try
            {
                if (string.IsNullOrWhiteSpace(SzReaderName))
                {
                    retValue = 7; // CKR_ARGUMENTS_BAD
                    throw new Exception("Smart Card Reader name is invalid");
                }
                if (string.IsNullOrWhiteSpace(szPIN))
                {
                    retValue = 7; // CKR_ARGUMENTS_BAD
                    throw new Exception("Pin Number is invalid");
                }

                if (!_initialized)
                {
                    retValue = 0x190; // CKR_CRYPTOKI_NOT_INITIALIZED
                    throw new Exception("GEM Heal environment not initialized");
                }


                retValue = GemAnalyzeCardDelegate(SzReaderName, szPIN, ref piCardModified);
                if (retValue != CKR_OK)
                {
                    throw new Exception("GemAnalyzeCard method from the Gem Heal library failed. Error code: 0x" + retValue.ToString("X8"));
                }

            }
            catch (Exception ex)
            {
                // The argument and state checks set retValue before throwing, and a failed native
                // call leaves its own code there. Only an exception thrown with retValue still 0,
                // such as one from the native call itself, becomes 5.
                if (retValue == CKR_OK)
                {
                    retValue = 5; // CKR_GENERAL_ERROR
                }

                NLog.LogManager.GetCurrentClassLogger().Error("Exception occurred: " + ex.Message);
            }
            return retValue;
        }

        /// <summary>
        /// Same validation and error mapping as GemAnalyzeCard, but it calls the GemHealCard
        /// export.
        /// </summary>
        public uint GemHeal(string SzReaderName, string szPIN, ref int piCardModified)
        {
            uint retValue = CKR_OK;
            try
            {
                if (string.IsNullOrWhiteSpace(SzReaderName))
                {
                    retValue = 7; // CKR_ARGUMENTS_BAD
                    throw new Exception("Smart Card Reader name is invalid");
                }
                if (string.IsNullOrWhiteSpace(szPIN))
                {
                    retValue = 7; // CKR_ARGUMENTS_BAD
                    throw new Exception("Pin Number is invalid");
                }

                if (!_initialized)
                {
                    retValue = 0x190; // CKR_CRYPTOKI_NOT_INITIALIZED
                    throw new Exception("GEM Heal environment not initialized");
                }


                retValue = GemHealDelegate(SzReaderName, szPIN, ref piCardModified);
                if (retValue != CKR_OK)
                {
                    throw new Exception("GemHeal method from the Gem Heal library failed. Error code: 0x" + retValue.ToString("X8"));
                }

            }
            catch (Exception ex)
            {
                if (retValue == CKR_OK)
                {
                    retValue = 5; // CKR_GENERAL_ERROR
                }

                NLog.LogManager.GetCurrentClassLogger().Error("Exception occurred: " + ex.Message);
            }
            return retValue;
        }


        /// <summary>
        /// Combines both operations: analyze first, then heal only when analysis reports the card
        /// as modified. The return code comes from whichever step failed, so healed alone tells
        /// whether a heal ran.
        /// </summary>
        public uint GemAnalyzeAndHealCard(string SzReaderName, string szPIN, ref bool healed)
        {
            uint retValue = CKR_OK;
            // Reset before any check, so the caller sees false on every failure path.
            healed = false;
            try
            {
                if (string.IsNullOrWhiteSpace(SzReaderName))
                {
                    retValue = 7; // CKR_ARGUMENTS_BAD
                    throw new Exception("Smart Card Reader name is invalid");
                }
                if (string.IsNullOrWhiteSpace(szPIN))
                {
                    retValue = 7; // CKR_ARGUMENTS_BAD
                    throw new Exception("Pin Number is invalid");
                }

                if (!_initialized)
                {
                    retValue = 0x190; // CKR_CRYPTOKI_NOT_INITIALIZED
                    throw new Exception("GEM Heal environment not initialized");
                }

                // The analysis writes its result into this local, which then decides whether
                // healing is needed.
                int iCardModified = 0;

                // Goes through the public wrapper, which repeats the argument checks and logs its
                // own error before this method logs a second one.
                retValue = GemAnalyzeCard(SzReaderName, szPIN, ref iCardModified);
                if (retValue != CKR_OK)
                {
                    throw new Exception("GemAnalyzeCard failed");
                }
                else
                {
                    if (retValue == CKR_OK)
                    {
                        // Only the exact value 1 triggers healing. Zero, or any other value the
                        // native call writes, is logged as no heal needed.
                        if (iCardModified == 1) 
                        {
                            // The same local is passed on, so the heal call may overwrite it.
                            // Nothing reads it afterward.
                            retValue = GemHeal(SzReaderName, szPIN, ref iCardModified);
                            if (retValue != CKR_OK)
                            {
                                throw new Exception("GemHeal operation failed for Smart Card in Reader '" + SzReaderName + "'");
                            }

                            NLog.LogManager.GetCurrentClassLogger().Info("Successfully healed the Smart Card in Reader '" + SzReaderName  + "'.");
                            healed = true;
                        }
                        else
                        {
                            NLog.LogManager.GetCurrentClassLogger().Info("Smart Card in Reader '" + SzReaderName + "' does not required Heal operation.");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (retValue == CKR_OK)
                {
                    retValue = 5; // CKR_GENERAL_ERROR
                }

                NLog.LogManager.GetCurrentClassLogger().Error("Exception occurred: " + ex.Message);
            }
            return retValue;
        }

        /// <summary>
        /// Loads the PKCS#11 library and binds C_Initialize and C_Finalize. On success the module
        /// stays loaded until Uninitialize. On failure the module is released here, and the
        /// delegates may still hold stale values, guarded by the zero handle.
        /// </summary>
        private bool InitPKCS11Library()
        {
            bool retValue = false;
            IntPtr tPtr = IntPtr.Zero;

            try
            {
                // HSUtils.Utilities.loadLibrary is expected to return IntPtr.Zero on failure,
                // which is turned into an exception so the catch block cleans up.
                _hGCModule = HSUtils.Utilities.loadLibrary(_GEMPKCS11DLLPath);
                if (_hGCModule == IntPtr.Zero)
                {
                    throw new Exception("Failed to load gclib library " + _GEMPKCS11DLLPath);
                }

                tPtr = HSUtils.Utilities.getProcedureAddress(_hGCModule, "C_Initialize");
                if (tPtr == IntPtr.Zero)
                {
                    throw new Exception("Failed to map 'C_Initialize'");
                }
                // GetDelegateForFunctionPointer binds the export to the Cdecl delegate type. A
                // mismatched signature would only show up when the delegate is called.
                C_InitializeDelegate = (C_InitializePtr)Marshal.GetDelegateForFunctionPointer(tPtr, typeof(C_InitializePtr));
                if (C_InitializeDelegate == null)
                {
                    throw new Exception("Failed to marshall 'C_Initialize' to delegate");
                }

                // Both exports must resolve. A library missing C_Finalize is rejected even though
                // C_Initialize was found.
                tPtr = HSUtils.Utilities.getProcedureAddress(_hGCModule, "C_Finalize");
                if (tPtr == IntPtr.Zero)
                {
                    throw new Exception("Failed to map 'C_Finalize'");
                }
                C_FinalizeDelegate = (C_FinalizePtr)Marshal.GetDelegateForFunctionPointer(tPtr, typeof(C_FinalizePtr));
                if (C_FinalizeDelegate == null)
                {
                    throw new Exception("Failed to marshall 'C_Finalize' to delegate");
                }


                retValue = true;
            }
            catch (Exception ex)
            {
                retValue = false;
                // Zeroing the handle after freeing keeps Uninitialize from freeing it a second
                // time.
                if (_hGCModule != IntPtr.Zero)
                {
                    HSUtils.Utilities.freeLibrary(_hGCModule);
                }
                _hGCModule = IntPtr.Zero;

                NLog.LogManager.GetCurrentClassLogger().Error("Exception occurred: " + ex.Message);
            }
            return retValue;
        }

        /// <summary>
        /// Mirrors InitPKCS11Library for the heal module. Both exports must resolve, or the module
        /// is freed and the method returns false.
        /// </summary>
        private bool InitGEMHeal()
        {
            bool retValue = false;
            IntPtr tPtr = IntPtr.Zero;

            try
            {
                // Runs only after the PKCS#11 library has loaded, because Initialize stops at the
                // first helper's failure.
                _hGHModule = HSUtils.Utilities.loadLibrary(_GEMHealDLLPath);
                if (_hGHModule == IntPtr.Zero)
                {
                    throw new Exception("Failed to load gemheal library " + _GEMHealDLLPath);
                }

                tPtr = HSUtils.Utilities.getProcedureAddress(_hGHModule, "GemAnalyzeCard");
                if (tPtr == IntPtr.Zero)
                {
                    throw new Exception("Failed to map 'GemAnalyzeCard'");
                }
                GemAnalyzeCardDelegate = (GemAnalyzeCardPtr)Marshal.GetDelegateForFunctionPointer(tPtr, typeof(GemAnalyzeCardPtr));
                if (GemAnalyzeCardDelegate == null)
                {
                    throw new Exception("Failed to marshall 'GemAnalyzeCard' delegate");
                }

                // The exported name is GemHealCard, while the public wrapper method is named
                // GemHeal.
                tPtr = HSUtils.Utilities.getProcedureAddress(_hGHModule, "GemHealCard");
                if (tPtr == IntPtr.Zero)
                {
                    throw new Exception("Failed to map 'GemHealCard'");
                }
                GemHealDelegate = (GemHealCardPtr)Marshal.GetDelegateForFunctionPointer(tPtr, typeof(GemHealCardPtr));
                if (GemHealDelegate == null)
                {
                    throw new Exception("Failed to marshall 'GemHealCard' delegate");
                }


                retValue = true;
            }
            catch (Exception ex)
            {
                retValue = false;
                // On failure the handle ends as IntPtr.Zero, so Initialize's follow-up
                // Uninitialize only releases the PKCS#11 module.
                if (_hGHModule != IntPtr.Zero)
                {
                    HSUtils.Utilities.freeLibrary(_hGHModule);
                }
                _hGHModule = IntPtr.Zero;

                NLog.LogManager.GetCurrentClassLogger().Error("Exception occurred: " + ex.Message);
            }
            return retValue;
        }

    }
}
