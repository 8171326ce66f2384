/*
 * Wraps a Java fiscal module object that runs in an in-process JVM reached through JNISharp. The
 * first constructor call, under a static lock, starts the JVM with two jars on the class path and
 * the architecture folder as native library path. It then looks up the wrapper class and its
 * no-argument constructor, which every later instance reuses. Each instance creates its own Java
 * object, and each public method calls one Java method on it by name and signature inside
 * ExecuteSafe, which turns a pending Java exception into a FiscalCoreException. Byte arrays cross
 * the boundary as hex strings.
 */
using System;
using System.IO;
using Commons.Utils;
using FiscalCore.Core.Commons;
using JNISharp.NativeInterface;

namespace FiscalCore.Core.Cores.SoftwareFiscal
{
    public class NativeFiscalModule : IDisposable
    {
        /// <summary>
        /// Guards the one-time JVM start and class lookup, so two threads constructing at once
        /// cannot both run that block.
        /// </summary>
        private static readonly object initLock = new object();

        /// <summary>
        /// Shared by all instances; it stays null until both the class and constructor lookups have
        /// succeeded, and the constructor reads it as the already-initialised flag.
        /// </summary>
        private static JClass cls;
        private static JNISharp.NativeInterface.JMethodID constructor;
        /// <summary>
        /// The Java object this instance drives; it is released in Dispose.
        /// </summary>
        private readonly JObject module;

        public NativeFiscalModule()
        {
            lock (initLock)
            {
                if (cls == null)
                {
                    // Picks the native folder by OS bitness, so 64-bit Windows gives the lib,
                    // windows, x64 folders under BASE_FOLDER.
                    var arch = Environment.Is64BitOperatingSystem ? "x64" : "x32";
                    var libPath = Path.Combine(FiscalCore.BASE_FOLDER, "lib", "windows", arch);
                    // Both jars are joined with ';', the Windows class-path separator, so the JVM
                    // reads them as one class path.
                    var jarFile = $"{Path.Combine(libPath, "swfm.jar")};{Path.Combine(libPath, "ecr_swfm.jar")}";
                    var options = new[] {
                        new JNISharp.NativeInterface.JavaVMOption("-Djava.class.path=" + jarFile),
                        new JNISharp.NativeInterface.JavaVMOption("-Djava.library.path=" + libPath),
                    };
                    // Must run before FindClass, which needs a running VM.
                    JNI.Initialize(new JavaVMInitArgs(JNISharp.NativeInterface.JNI.Version.V1_6, options, false));

                    var loadedCls = JNI.FindClass("com/renvonex/newcasficalcore/SoftwareFiscaleModuleWrapper");
                    if (!loadedCls.Valid())
                    {
                        // ThrowException only throws when a Java exception is pending; without
                        // one, the check throws itself.
                        ThrowException("Не загружен класс фискального модуля");
                        throw new FiscalCoreException(FiscalErrorEnum.CompiledFilesNotFound, "Не загружен класс фискального модуля");
                    }

                    // "<init>" is the JNI name for a constructor and "()V" means no parameters and
                    // a void result.
                    var loadedConstructor = JNI.GetMethodID(loadedCls, "<init>", "()V");
                    if (loadedConstructor.Handle == IntPtr.Zero)
                    {
                        ThrowException("Не загружен конструктор фискального модуля");
                        throw new FiscalCoreException(FiscalErrorEnum.CompiledFilesNotFound, "Не загружен конструктор фискального модуля");
                    }

                    // constructor is stored before cls, so once cls is non-null the constructor is
                    // already set; if anything above throws, both stay unset and the next
                    // construction runs the block again.
                    constructor = loadedConstructor;
                    cls = loadedCls;
                }
            }
            // Runs outside the lock: each instance creates its own Java object from the shared
            // class and constructor.
            module = JNI.NewObject<JObject>(cls, constructor);
            if (!module.Valid())
            {
                // Turns a pending Java exception from the constructor call into a
                // FiscalCoreException.
                ThrowException("Не удалось создать инстанс фискального модуля");
            }
        }

        /// <summary>
        /// Throws only if the JVM has a pending exception: CheckExceptionAndThrow raises
        /// JThrowableException, which is rewrapped as "message: &lt;throwable text&gt;".
        /// </summary>
        void ThrowException(string message)
        {
            try
            {
                JNI.CheckExceptionAndThrow();
            }
            catch (JNISharp.NativeInterface.JThrowableException exception)
            {
                throw new FiscalCoreException(FiscalErrorEnum.CompiledFilesNotFound, $"{message}: {exception.Throwable}");
            }
        }

        /// <summary>
        /// JNI calls do not throw on a Java exception, so the pending-exception check after func
        /// decides whether its result is returned; a Java failure surfaces as FiscalCoreException
        /// with code CompiledFilesNotFound and the throwable's message.
        /// </summary>
        T ExecuteSafe<T>(Func<T> func)
        {
            try
            {
                var result = func();
                JNI.CheckExceptionAndThrow();
                return result;
            }
            catch (JNISharp.NativeInterface.JThrowableException exception)
            {
                throw new FiscalCoreException(FiscalErrorEnum.CompiledFilesNotFound, exception.Throwable.GetMessage());
            }
        }

        /// <summary>
        /// Same check as the generic overload, for calls with no result.
        /// </summary>
        void ExecuteSafe(Action action)
        {
            try
            {
                action();
                JNI.CheckExceptionAndThrow();
            }
            catch (JNISharp.NativeInterface.JThrowableException exception)
            {
                throw new FiscalCoreException(FiscalErrorEnum.CompiledFilesNotFound, exception.Throwable.GetMessage());
            }
        }

        /// <summary>
        /// Decodes the hex text returned by the Java side into bytes.
        /// </summary>
        byte[] ToBytes(string data)
        {
            return Helper.decodeHexString(data);
        }

        /// <summary>
        /// Encodes a byte array as hex text, the form in which the Java methods take binary
        /// arguments.
        /// </summary>
        string FromBytes(byte[] data)
        {
            return Helper.byteArrayToHexString(data, false);
        }

        /// <summary>
        /// Copies the Java string into a .NET string before the using block releases the Java
        /// reference.
        /// </summary>
        public string Version => ExecuteSafe(() =>
        {
            using (var str = cls.CallObjectMethod<JString>(module, "version", "()Ljava/lang/String;"))
                return str.GetString();
        });

        /// <summary>
        /// Passes the module number unchanged and the five byte arrays hex-encoded, in the order of
        /// the six-string Java signature; each Java string is released once the call returns.
        /// </summary>
        public void Setup(string fmNumber, byte[] dfm, byte[] mfm, byte[] afm, byte[] mcm, byte[] acm)
        {
            ExecuteSafe(() =>
            {
                using (var fmNumberStr = JNI.NewString(fmNumber))
                using (var dfmStr = JNI.NewString(FromBytes(dfm)))
                using (var mfmStr = JNI.NewString(FromBytes(mfm)))
                using (var afmStr = JNI.NewString(FromBytes(afm)))
                using (var mcmStr = JNI.NewString(FromBytes(mcm)))
                using (var acmStr = JNI.NewString(FromBytes(acm)))
                    cls.CallVoidMethod(module, "setup", "(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;)V",
                        fmNumberStr, dfmStr, mfmStr, afmStr, mcmStr, acmStr);
            });
        }

        /// <summary>
        /// useSsl goes as the trailing Z (boolean) parameter wrapped in a JValue, while the port is
        /// sent as a string.
        /// </summary>
        public void Init(string password, string path, string ofdAddress, string ofdPort, bool useSsl)
        {
            ExecuteSafe(() =>
            {
                using (var passwordStr = JNI.NewString(password))
                using (var pathStr = JNI.NewString(path))
                using (var ofdAddressStr = JNI.NewString(ofdAddress))
                using (var ofdPortStr = JNI.NewString(ofdPort))
                    cls.CallVoidMethod(module, "init", "(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Z)V",
                        passwordStr, pathStr, ofdAddressStr, ofdPortStr, new JValue(useSsl));
            });
        }

        /// <summary>
        /// The TaxType enum is sent as its integer value and the rates as hex text.
        /// </summary>
        public void SetTaxRates(TaxType taxType, byte[] rates)
        {
            ExecuteSafe(() =>
            {
                using (var ratesStr = JNI.NewString(FromBytes(rates)))
                    cls.CallVoidMethod(module, "setTaxRates", "(ILjava/lang/String;)V", new JValue((int)taxType), ratesStr);
            });
        }

        public void Start() => ExecuteSafe(() => cls.CallVoidMethod(module, "start", "()V"));
        public void Stop() => ExecuteSafe(() => cls.CallVoidMethod(module, "stop", "()V"));

        public bool IsReady() => ExecuteSafe(() => cls.CallMethod<bool>(module, "isReady", "()Z"));
        public bool IsRunning() => ExecuteSafe(() => cls.CallMethod<bool>(module, "isRunning", "()Z"));
        public int GetQueueSize() => ExecuteSafe(() => cls.CallMethod<int>(module, "getQueueSize", "()I"));

        /// <summary>
        /// Round trip through hex: the document is encoded, processed by Java, and the returned hex
        /// string is decoded back to bytes.
        /// </summary>
        public byte[] ProcessDocument(byte[] document)
        {
            return ExecuteSafe(() =>
            {
                using (var documentStr = JNI.NewString(FromBytes(document)))
                using (var str = cls.CallObjectMethod<JString>(module, "processDocument", "(Ljava/lang/String;)Ljava/lang/String;", documentStr))
                    return ToBytes(str.GetString());
            });
        }

        public byte[] GetCounters()
        {
            return ExecuteSafe(() =>
            {
                using (var str = cls.CallObjectMethod<JString>(module, "getCounters", "()Ljava/lang/String;"))
                    return ToBytes(str.GetString());
            });
        }

        public bool IsShiftOpened() => ExecuteSafe(() => cls.CallMethod<bool>(module, "isShiftOpened", "()Z"));
        /// <summary>
        /// The Java long is cast to uint outside ExecuteSafe, which keeps only its low 32 bits, so
        /// 1700000000 passes unchanged but -1 becomes 4294967295 before Helper.unixTimestampToDate
        /// converts it.
        /// </summary>
        public DateTime GetExpirationDate() => Helper.unixTimestampToDate((uint)ExecuteSafe(() => cls.CallMethod<long>(module, "getExpirationDate", "()J")));
        public string MakeToken() => ExecuteSafe(() =>
        {
            using (var str = cls.CallObjectMethod<JString>(module, "makeToken", "()Ljava/lang/String;"))
                return str.GetString();
        });
        public byte[] GetPublicKey()
        {
            return ExecuteSafe(() =>
            {
                using (var str = cls.CallObjectMethod<JString>(module, "getPublicKey", "()Ljava/lang/String;"))
                    return ToBytes(str.GetString());
            });
        }

        /// <summary>
        /// Releases only this instance's Java object; the shared class, constructor and JVM stay in
        /// place for later instances.
        /// </summary>
        public void Dispose()
        {
            this.module?.Dispose();
        }
    }
}
