/*
 * Bindings to Windows Media Foundation: P/Invoke entry points for startup, attribute and
 * media-type creation and the source reader, plus COM interfaces whose methods are declared in
 * vtable order, attribute and format GUIDs, status flags and failure codes. MF.EnsureStarted has
 * to run once before the other calls. MF.Check turns a failing HRESULT into an exception, and
 * MF.Release lets COM objects go. Codecs uses MFTEnumEx to ask whether a decoder for a given
 * subtype is registered and caches the HEVC answer. CodecHelp shows the message that offers a
 * Store search for the needed video extension. PropVariant and MFVideoArea are minimal native
 * layouts for the values these calls exchange.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VideoCapture
{
    /// <summary>
    /// Shows a yes/no message naming the extension the video needs.
    /// </summary>
    internal static class CodecHelp
    {
        // 확장을 설치해야 열 수 있는 동영상이면, 받는 곳을 알려 줍니다.
        public static void Show(IWin32Window owner, VideoErrorKind kind)
        {
            // Av1 and Vp9 get their own names, and every other kind falls back to the HEVC name.
            // Only Hevc gets the phone-specific opening sentence.
            string pkg = kind == VideoErrorKind.Av1 ? "AV1 비디오 확장"
                       : kind == VideoErrorKind.Vp9 ? "VP9 비디오 확장"
                       : "HEVC 비디오 확장";
            string lead = kind == VideoErrorKind.Hevc
                ? "휴대폰 최신 영상(HEVC · H.265)은"
                : "이 동영상 형식은";
            var ask = MessageBox.Show(owner,
                lead + " 윈도우 기본 기능만으로는 열리지 않습니다.\n\n" +
                "Microsoft Store에서 '" + pkg + "'을 설치하면 열 수 있습니다.\n" +
                "(휴대폰 설정에서 '호환성 우선'으로 찍은 영상은 확장 없이 열립니다)\n\n" +
                "지금 Microsoft Store에서 찾아볼까요?",
                "Iz Video Capture", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
            // On Yes, the Korean suffix is swapped for its English form before URL escaping, so
            // "AV1 비디오 확장" searches for "AV1 Video Extensions".
            if (ask == DialogResult.Yes)
                Ui.OpenUrl("ms-windows-store://search/?query=" + Uri.EscapeDataString(
                    pkg.Replace(" 비디오 확장", " Video Extensions")));
        }
    }

    // Windows에 이미 들어 있는 '미디어 리더'(mfplat · mfreadwrite)의 입구
    internal static class MF
    {
        public const int MF_VERSION = (2 << 16) | 112;        // MF_API_VERSION
        public const int MFSTARTUP_NOSOCKET = 0x1;
        /// <summary>
        /// Special stream indexes the source reader accepts in place of a real stream number.
        /// </summary>
        public const int MF_SOURCE_READER_FIRST_VIDEO_STREAM = unchecked((int)0xFFFFFFFC);
        public const int MF_SOURCE_READER_ALL_STREAMS = unchecked((int)0xFFFFFFFE);
        public const int MF_SOURCE_READER_MEDIASOURCE = unchecked((int)0xFFFFFFFF);

        /// <summary>
        /// Bits reported in ReadSample's streamFlags. Several can be set at once, so they are
        /// tested with a mask.
        /// </summary>
        public const int READERF_ERROR = 0x1;
        public const int READERF_ENDOFSTREAM = 0x2;
        public const int READERF_NEWSTREAM = 0x4;
        public const int READERF_NATIVEMEDIATYPECHANGED = 0x10;
        public const int READERF_CURRENTMEDIATYPECHANGED = 0x20;
        public const int READERF_STREAMTICK = 0x100;

        /// <summary>
        /// Failure codes matched against caught errors. As negative ints they also trip Check.
        /// </summary>
        public const int E_UNSUPPORTED_BYTESTREAM_TYPE = unchecked((int)0xC00D36C4);
        public const int E_INVALIDMEDIATYPE = unchecked((int)0xC00D36B4);
        public const int E_TOPO_CODEC_NOT_FOUND = unchecked((int)0xC00D5212);   // 코덱을 못 찾음
        public const int E_NO_MORE_TYPES = unchecked((int)0xC00D36B9);
        public const int E_INVALIDSTREAMNUMBER = unchecked((int)0xC00D36B3);

        /// <summary>
        /// Guarded by startLock so concurrent first callers start Media Foundation only once.
        /// Nothing here resets it to false.
        /// </summary>
        static bool started;
        static readonly object startLock = new object();

        /// <summary>
        /// Each call returns its HRESULT as an int, to be passed to Check or compared.
        /// ExactSpelling skips the A/W-suffix lookup.
        /// </summary>
        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFStartup(int version, int flags);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFShutdown();

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);

        [DllImport("mfplat.dll", ExactSpelling = true)]
        public static extern int MFCreateMediaType(out IMFMediaType mediaType);

        /// <summary>
        /// The path goes to native code as a UTF-16 string. The reader comes back through the out
        /// parameter only when the returned HRESULT is not negative.
        /// </summary>
        [DllImport("mfreadwrite.dll", ExactSpelling = true)]
        public static extern int MFCreateSourceReaderFromURL(
            [MarshalAs(UnmanagedType.LPWStr)] string url, IMFAttributes attributes,
            out IMFSourceReader reader);

        // 속성 이름(GUID)과 값들
        public static readonly Guid SOURCE_READER_ENABLE_VIDEO_PROCESSING =
            new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
        /// <summary>
        /// Attribute keys used with IMFAttributes/IMFMediaType getters and setters.
        /// </summary>
        public static readonly Guid MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly Guid MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        public static readonly Guid MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        public static readonly Guid MT_DEFAULT_STRIDE = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        public static readonly Guid MT_MINIMUM_DISPLAY_APERTURE = new Guid("d7388766-18fe-48c6-a177-ee894867c8c4");
        public static readonly Guid MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        public static readonly Guid MT_VIDEO_ROTATION = new Guid("c380465d-2271-428c-9b83-ecea3b4a85c1");

        public static readonly Guid PD_DURATION = new Guid("6c990d33-bb8e-477a-8598-0d5d96fcd88a");

        /// <summary>
        /// Major type and subtype values for video media types, for comparison with what a stream
        /// reports.
        /// </summary>
        public static readonly Guid MediaType_Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid VideoFormat_RGB32 = new Guid("00000016-0000-0010-8000-00AA00389B71");
        public static readonly Guid VideoFormat_HEVC = new Guid("43564548-0000-0010-8000-00AA00389B71"); // 'HEVC'
        public static readonly Guid VideoFormat_HEVC_ES = new Guid("53564548-0000-0010-8000-00AA00389B71");
        public static readonly Guid VideoFormat_H265 = new Guid("35363248-0000-0010-8000-00AA00389B71"); // 'H265'
        public static readonly Guid VideoFormat_VP90 = new Guid("30395056-0000-0010-8000-00AA00389B71"); // 'VP90'
        public static readonly Guid VideoFormat_AV1 = new Guid("31305641-0000-0010-8000-00AA00389B71");  // 'AV01'

        /// <summary>
        /// If MFStartup fails, Check throws before started is set, so the next call tries again.
        /// </summary>
        public static void EnsureStarted()
        {
            lock (startLock)
            {
                if (started) return;
                Check(MFStartup(MF_VERSION, MFSTARTUP_NOSOCKET));
                started = true;
            }
        }

        /// <summary>
        /// Only negative HRESULTs throw. Zero and positive success codes pass through silently.
        /// </summary>
        public static void Check(int hr)
        {
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Null and non-COM objects are ignored, and errors while releasing are swallowed, so this
        /// can run in cleanup paths.
        /// </summary>
        public static void Release(object o)
        {
            if (o == null) return;
            if (Marshal.IsComObject(o)) { try { Marshal.ReleaseComObject(o); } catch { } }
        }
    }

    // PROPVARIANT 중 64비트 정수 값만 쓰는 최소 형태
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct PropVariant
    {
        /// <summary>
        /// Explicit layout: the type tag at offset 0, the 64-bit value at offset 8. Size = 24
        /// leaves room for the rest of the native structure when native code writes into it.
        /// </summary>
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public long hVal;

        public const ushort VT_I8 = 20;
        public const ushort VT_UI8 = 21;

        /// <summary>
        /// Makes a signed 64-bit value, the form SetCurrentPosition takes for a position in 100 ns
        /// units.
        /// </summary>
        public static PropVariant FromLong(long v) { return new PropVariant { vt = VT_I8, hVal = v }; }
    }

    // 시스템에 깔린 영상 코덱이 무엇인지를 알아봅니다.
    internal static class Codecs
    {
        /// <summary>
        /// Null until first asked, then holds the cached answer.
        /// </summary>
        static bool? hevc;

        public static bool HasHevc
        {
            // The first read runs Find and stores the result, true or false. Later reads reuse it
            // for the life of the process.
            get { return hevc ?? (hevc = Find(MF.VideoFormat_HEVC)).Value; }
        }

        /// <summary>
        /// A ref to the input type restricts the search, and IntPtr.Zero for the output type
        /// accepts any output.
        /// </summary>
        [DllImport("mfplat.dll", ExactSpelling = true)]
        static extern int MFTEnumEx(Guid guidCategory, int flags, ref MFT_REGISTER_TYPE_INFO inputType,
            IntPtr outputType, out IntPtr activates, out int count);

        // 영상 디코더 범주
        static readonly Guid MFT_CATEGORY_VIDEO_DECODER = new Guid("d6c02d4b-6833-45b4-971a-05a4b04bab91");
        const int MFT_ENUM_FLAG_ALL = 0x3F;

        /// <summary>
        /// Two GUIDs in a row, matching the native structure's layout.
        /// </summary>
        struct MFT_REGISTER_TYPE_INFO { public Guid guidMajorType; public Guid guidSubtype; }

        /// <summary>
        /// Any failure, including a failed MFStartup, returns false instead of throwing.
        /// </summary>
        static bool Find(Guid subtype)
        {
            try
            {
                MF.EnsureStarted();
                var info = new MFT_REGISTER_TYPE_INFO { guidMajorType = MF.MediaType_Video, guidSubtype = subtype };
                IntPtr arr; int n;
                if (MFTEnumEx(MFT_CATEGORY_VIDEO_DECODER, MFT_ENUM_FLAG_ALL, ref info,
                             IntPtr.Zero, out arr, out n) < 0) return false;
                try
                {
                    // Each array entry is a COM activation pointer that the caller must release.
                    // The array itself is freed with CoTaskMemFree in the finally block, even if a
                    // release throws.
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr attr = Marshal.ReadIntPtr(arr, i * IntPtr.Size);
                        if (attr != IntPtr.Zero) Marshal.Release(attr);
                    }
                }
                finally { if (arr != IntPtr.Zero) Marshal.FreeCoTaskMem(arr); }
                // At least one registered decoder for the subtype counts as available.
                return n > 0;
            }
            catch { return false; }
        }
    }

    // Media Foundation 의 COM 입구들 — 메서드 순서는 Windows SDK 헤더 그대로, 부르는 것까지만
    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFAttributes
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the return value instead of throwing, and declaration
        /// order must match the native vtable, since calls go by slot.
        /// </summary>
        [PreserveSig] int GetItem(ref Guid key, IntPtr value);
        [PreserveSig] int GetItemType(ref Guid key, out int type);
        [PreserveSig] int CompareItem(ref Guid key, IntPtr value, out bool result);
        [PreserveSig] int Compare(IMFAttributes theirs, int matchType, out bool result);
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        [PreserveSig] int GetUINT64(ref Guid key, out long value);
        [PreserveSig] int GetDouble(ref Guid key, out double value);
        [PreserveSig] int GetGUID(ref Guid key, out Guid value);
        [PreserveSig] int GetStringLength(ref Guid key, out int length);
        [PreserveSig] int GetString(ref Guid key, IntPtr value, int size, out int length);
        [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
        [PreserveSig] int GetBlobSize(ref Guid key, out int size);
        [PreserveSig] int GetBlob(ref Guid key, IntPtr buf, int bufSize, out int blobSize);
        [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buf, out int size);
        [PreserveSig] int GetUnknown(ref Guid key, ref Guid riid, out IntPtr obj);
        [PreserveSig] int SetItem(ref Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(ref Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, int value);
    }

    /// <summary>
    /// COM interop gives a derived interface no slots of its base, so IMFAttributes' methods are
    /// listed again here and in IMFSample, before the sample's own.
    /// </summary>
    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaType
    {
        [PreserveSig] int GetItem(ref Guid key, IntPtr value);
        [PreserveSig] int GetItemType(ref Guid key, out int type);
        [PreserveSig] int CompareItem(ref Guid key, IntPtr value, out bool result);
        [PreserveSig] int Compare(IMFAttributes theirs, int matchType, out bool result);
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        [PreserveSig] int GetUINT64(ref Guid key, out long value);
        [PreserveSig] int GetDouble(ref Guid key, out double value);
        [PreserveSig] int GetGUID(ref Guid key, out Guid value);
        [PreserveSig] int GetStringLength(ref Guid key, out int length);
        [PreserveSig] int GetString(ref Guid key, IntPtr value, int size, out int length);
        [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
        [PreserveSig] int GetBlobSize(ref Guid key, out int size);
        [PreserveSig] int GetBlob(ref Guid key, IntPtr buf, int bufSize, out int blobSize);
        [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buf, out int size);
        [PreserveSig] int GetUnknown(ref Guid key, ref Guid riid, out IntPtr obj);
        [PreserveSig] int SetItem(ref Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(ref Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        /// <summary>
        /// IMFMediaType's setters continue in the attribute order, so SetUINT64 and SetGUID reach
        /// the right slots.
        /// </summary>
        [PreserveSig] int SetUINT64(ref Guid key, long value);
        [PreserveSig] int SetDouble(ref Guid key, double value);
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    }

    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSample
    {
        /// <summary>
        /// Every inherited attribute method through CopyAllItems is declared first, so the sample's
        /// own methods, from GetSampleFlags on, land on their true slots.
        /// </summary>
        [PreserveSig] int GetItem(ref Guid key, IntPtr value);
        [PreserveSig] int GetItemType(ref Guid key, out int type);
        [PreserveSig] int CompareItem(ref Guid key, IntPtr value, out bool result);
        [PreserveSig] int Compare(IMFAttributes theirs, int matchType, out bool result);
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        [PreserveSig] int GetUINT64(ref Guid key, out long value);
        [PreserveSig] int GetDouble(ref Guid key, out double value);
        [PreserveSig] int GetGUID(ref Guid key, out Guid value);
        [PreserveSig] int GetStringLength(ref Guid key, out int length);
        [PreserveSig] int GetString(ref Guid key, IntPtr value, int size, out int length);
        [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
        [PreserveSig] int GetBlobSize(ref Guid key, out int size);
        [PreserveSig] int GetBlob(ref Guid key, IntPtr buf, int bufSize, out int blobSize);
        [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buf, out int size);
        [PreserveSig] int GetUnknown(ref Guid key, ref Guid riid, out IntPtr obj);
        [PreserveSig] int SetItem(ref Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(ref Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        [PreserveSig] int SetUINT64(ref Guid key, long value);
        [PreserveSig] int SetDouble(ref Guid key, double value);
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [PreserveSig] int SetBlob(ref Guid key, IntPtr buf, int size);
        [PreserveSig] int SetUnknown(ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetItemByIndex(int index, out Guid key, IntPtr value);
        [PreserveSig] int CopyAllItems(IMFAttributes dest);
        [PreserveSig] int GetSampleFlags(out int flags);
        [PreserveSig] int SetSampleFlags(int flags);
        [PreserveSig] int GetSampleTime(out long time);
        [PreserveSig] int SetSampleTime(long time);
        [PreserveSig] int GetSampleDuration(out long duration);
        [PreserveSig] int SetSampleDuration(long duration);
        [PreserveSig] int GetBufferCount(out int count);
        [PreserveSig] int GetBufferByIndex(int index, out IMFMediaBuffer buffer);
        [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    }

    [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaBuffer
    {
        /// <summary>
        /// The pointer from Lock is valid only until the matching Unlock, and currentLength gives
        /// how many bytes hold data.
        /// </summary>
        [PreserveSig] int Lock(out IntPtr buffer, out int maxLength, out int currentLength);
        [PreserveSig] int Unlock();
    }

    [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSourceReader
    {
        /// <summary>
        /// Methods in native order. Stream arguments may be a real index or one of the special MF
        /// stream constants.
        /// </summary>
        [PreserveSig] int GetStreamSelection(int stream, out bool selected);
        [PreserveSig] int SetStreamSelection(int stream, bool selected);
        [PreserveSig] int GetNativeMediaType(int stream, int index, out IMFMediaType type);
        [PreserveSig] int GetCurrentMediaType(int stream, out IMFMediaType type);
        [PreserveSig] int SetCurrentMediaType(int stream, IntPtr reserved, IMFMediaType type);
        /// <summary>
        /// With an empty time-format GUID the position is read as 100 ns units, the same unit as
        /// TimeSpan ticks.
        /// </summary>
        [PreserveSig] int SetCurrentPosition(ref Guid timeFormat, ref PropVariant position);
        /// <summary>
        /// On success the sample can still come back null, for example when streamFlags reports end
        /// of stream or a stream tick. The timestamp is in 100 ns units.
        /// </summary>
        [PreserveSig] int ReadSample(int stream, int controlFlags, out int actualStream, out int streamFlags,
            out long timestamp, out IMFSample sample);
        [PreserveSig] int Flush(int stream);
        [PreserveSig] int GetServiceForStream(int stream, ref Guid service, ref Guid riid, out IntPtr obj);
        /// <summary>
        /// Asked of MF_SOURCE_READER_MEDIASOURCE with a key such as PD_DURATION, it fills a
        /// PropVariant whose hVal holds the 64-bit value.
        /// </summary>
        [PreserveSig] int GetPresentationAttribute(int stream, ref Guid key, out PropVariant value);
    }

    // 최소 표시 영역: MFOffset 두 개(소수 부분 · 정수 부분) 다음에 SIZE
    [StructLayout(LayoutKind.Sequential)]
    internal struct MFVideoArea
    {
        ushort fractX; short valueX;
        ushort fractY; short valueY;
        public int Width, Height;

        /// <summary>
        /// Only the integer parts of the offsets are exposed, so the fractional parts are dropped.
        /// </summary>
        public int OffsetX { get { return valueX; } }
        public int OffsetY { get { return valueY; } }
    }
}
