// Replacement for the SDK's PKCS#11 modules: loading a module and finding its devices, over Pkcs11Interop.
using System.Runtime.InteropServices;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace PdfTools.Crypto.Providers.Pkcs11
{
    /// <summary>
    /// A loaded PKCS#11 library (for example SoftHSM's /usr/lib/softhsm/libsofthsm2.so); sessions
    /// are opened on its <see cref="Devices"/>.
    /// </summary>
    public sealed class Module : IDisposable
    {
        internal readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private readonly IPkcs11Library library;

        static Module()
        {
            // Pkcs11Interop opens libraries through "libdl", which glibc 2.34 and later only ship
            // as libdl.so.2.
            NativeLibrary.SetDllImportResolver(typeof(IPkcs11Library).Assembly,
                (name, assembly, paths) => name == "libdl" && OperatingSystem.IsLinux()
                    && NativeLibrary.TryLoad("libdl.so.2", out var handle) ? handle : IntPtr.Zero);
        }

        private Module(string path)
        {
            library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, path, AppType.MultiThreaded);
        }

        /// <summary>
        /// Loads and initializes the library; a path that is no PKCS#11 library throws.
        /// </summary>
        public static Module Load(string path)
        {
            if (path.Contains('/') || path.Contains('\\'))
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException($"The PKCS#11 module \"{path}\" does not exist.", path);
            }
            try
            {
                return new Module(path);
            }
            catch (Exception e)
            {
                throw new ProcessingException($"The PKCS#11 module \"{path}\" could not be loaded.", e);
            }
        }

        /// <summary>
        /// True when the library may be called from several threads at once: each signature then
        /// gets its own token session instead of waiting for the shared one.
        /// </summary>
        public bool EnableFullParallelization { get; set; }

        /// <summary>
        /// The slots that hold an initialized token, in the library's order.
        /// </summary>
        public IReadOnlyList<Device> Devices =>
            library.GetSlotList(SlotsType.WithTokenPresent).Where(s => s.GetTokenInfo().TokenFlags.TokenInitialized)
                .Select(s => new Device(this, s)).ToList();

        public void Dispose()
        {
            library.Dispose();
        }
    }

    /// <summary>
    /// A slot of the module with its token.
    /// </summary>
    public sealed class Device
    {
        private readonly Module module;
        private readonly ISlot slot;

        internal Device(Module module, ISlot slot)
        {
            this.module = module;
            this.slot = slot;
        }

        /// <summary>
        /// The PKCS#11 slot ID, as printed by <c>softhsm2-util --show-slots</c> or
        /// <c>pkcs11-tool --list-slots</c>.
        /// </summary>
        public ulong SlotId => slot.SlotId;

        /// <summary>
        /// Opens a session on the token and logs in as user with the password (the PIN); a wrong
        /// PIN throws <see cref="Pdf.PasswordException"/>.
        /// </summary>
        public Session CreateSession(string password)
        {
            return new Session(module, slot, password);
        }
    }
}
