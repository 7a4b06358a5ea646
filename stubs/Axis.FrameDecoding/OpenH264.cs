// Stand-in for the platform's H.264 codec objects that the DirectX media objects wrap: a binding to
// Debian's libopenh264 (libopenh264.so.7), used by the frame decoder and by the library's frame encoder.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Axis.MediaStreaming.MediaExceptions;

namespace Axis.FrameDecoding.DirectXMediaObject
{
    /// <summary>
    /// A picture in I420: a full-size luma plane and two chroma planes of half width and height
    /// (rounded up), each without padding.
    /// </summary>
    public sealed class I420Picture
    {
        public I420Picture(int width, int height)
        {
            this.Width = width;
            this.Height = height;
            this.Y = new byte[width * height];
            this.U = new byte[this.ChromaWidth * this.ChromaHeight];
            this.V = new byte[this.ChromaWidth * this.ChromaHeight];
        }

        public int Width { get; }

        public int Height { get; }

        public int ChromaWidth => (this.Width + 1) / 2;

        public int ChromaHeight => (this.Height + 1) / 2;

        public byte[] Y { get; }

        public byte[] U { get; }

        public byte[] V { get; }
    }

    /// <summary>
    /// An H.264 encoder for real-time camera video; its first frame is an IDR picture with the
    /// sequence and picture parameter sets before it.
    /// </summary>
    public sealed class OpenH264Encoder : IDisposable
    {
        private const int FrameBsInfoSize = 5144;
        private const int LayerBsInfoOffset = 8;
        private const int LayerBsInfoSize = 40;
        private IntPtr frameBsInfo = Marshal.AllocHGlobal(FrameBsInfoSize);
        private IntPtr encoder;

        public OpenH264Encoder(int width, int height, float maxFrameRate)
        {
            try
            {
                Native.Check(Native.WelsCreateSVCEncoder(out this.encoder), "create the H.264 encoder");
                var traceLevel = Native.TraceLevelError;
                Native.Function<Native.SetOptionFunction>(this.encoder, 7)(this.encoder, 25, ref traceLevel);
                var parameters = new Native.EncParamBase
                {
                    UsageType = 0, // camera video, real time
                    PicWidth = width,
                    PicHeight = height,
                    TargetBitrate = Math.Max(width * height * 8, 256000),
                    RcMode = 0, // quality mode
                    MaxFrameRate = maxFrameRate
                };
                Native.Check(Native.Function<Native.EncoderInitializeFunction>(this.encoder, 0)(this.encoder, ref parameters), "initialize the H.264 encoder");
            }
            catch
            {
                this.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The NAL units of one encoded picture, without start codes; none when the encoder
        /// skipped the picture. The time stamp is in milliseconds.
        /// </summary>
        public IReadOnlyList<byte[]> Encode(I420Picture picture, long timeStamp)
        {
            var planes = new[] { GCHandle.Alloc(picture.Y, GCHandleType.Pinned), GCHandle.Alloc(picture.U, GCHandleType.Pinned), GCHandle.Alloc(picture.V, GCHandleType.Pinned) };
            try
            {
                var source = new Native.SourcePicture
                {
                    ColorFormat = 23, // videoFormatI420
                    Stride0 = picture.Width,
                    Stride1 = picture.ChromaWidth,
                    Stride2 = picture.ChromaWidth,
                    Data0 = planes[0].AddrOfPinnedObject(),
                    Data1 = planes[1].AddrOfPinnedObject(),
                    Data2 = planes[2].AddrOfPinnedObject(),
                    PicWidth = picture.Width,
                    PicHeight = picture.Height,
                    TimeStamp = timeStamp
                };
                Native.Check(Native.Function<Native.EncodeFrameFunction>(this.encoder, 4)(this.encoder, ref source, this.frameBsInfo), "encode an H.264 frame");
            }
            finally
            {
                foreach (var plane in planes)
                {
                    plane.Free();
                }
            }

            // The bitstream belongs to the encoder until its next call, so the units are copied out.
            var units = new List<byte[]>();
            var layerCount = Marshal.ReadInt32(this.frameBsInfo);
            for (var layer = 0; layer < layerCount; layer++)
            {
                var layerInfo = this.frameBsInfo + LayerBsInfoOffset + layer * LayerBsInfoSize;
                var nalCount = Marshal.ReadInt32(layerInfo, 16);
                var nalLengths = Marshal.ReadIntPtr(layerInfo, 24);
                var data = Marshal.ReadIntPtr(layerInfo, 32);
                for (var i = 0; i < nalCount; i++)
                {
                    var length = Marshal.ReadInt32(nalLengths, i * 4);
                    var unit = new byte[length];
                    Marshal.Copy(data, unit, 0, length);
                    data += length;
                    var startCode = unit.Length > 3 && unit[2] == 1 ? 3 : 4;
                    var withoutStartCode = new byte[length - startCode];
                    Buffer.BlockCopy(unit, startCode, withoutStartCode, 0, withoutStartCode.Length);
                    units.Add(withoutStartCode);
                }
            }

            return units;
        }

        public void Dispose()
        {
            if (this.encoder != IntPtr.Zero)
            {
                Native.Function<Native.UninitializeFunction>(this.encoder, 3)(this.encoder);
                Native.WelsDestroySVCEncoder(this.encoder);
                this.encoder = IntPtr.Zero;
            }

            if (this.frameBsInfo != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.frameBsInfo);
                this.frameBsInfo = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// An H.264 decoder that is given one access unit at a time in Annex-B form.
    /// </summary>
    public sealed class OpenH264Decoder : IDisposable
    {
        private IntPtr decoder;

        public OpenH264Decoder()
        {
            try
            {
                Native.Check(Native.WelsCreateDecoder(out this.decoder), "create the H.264 decoder");
                var traceLevel = Native.TraceLevelError;
                Native.Function<Native.SetOptionFunction>(this.decoder, 8)(this.decoder, 9, ref traceLevel);
                var parameters = new Native.DecodingParam
                {
                    TargetDqLayer = 0xFF,
                    EcActiveIdc = 0, // error concealment disabled
                    VideoBsType = 0 // AVC
                };
                Native.Check(Native.Function<Native.DecoderInitializeFunction>(this.decoder, 0)(this.decoder, ref parameters), "initialize the H.264 decoder");
            }
            catch
            {
                this.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Decodes one access unit; the picture is null when none came out. Returns the decoding
        /// state, 0 when no error was found.
        /// </summary>
        public int Decode(byte[] accessUnit, out I420Picture picture)
        {
            var planes = new IntPtr[3];
            var info = new Native.BufferInfo();
            var state = Native.Function<Native.DecodeFrameNoDelayFunction>(this.decoder, 3)(this.decoder, accessUnit, accessUnit.Length, planes, ref info);
            picture = null;
            if (info.BufferStatus != 1)
            {
                return state;
            }

            // The decoder's planes are padded and belong to it, so they are copied row by row.
            picture = new I420Picture(info.Width, info.Height);
            CopyPlane(planes[0], info.Stride0, picture.Y, picture.Width, picture.Height);
            CopyPlane(planes[1], info.Stride1, picture.U, picture.ChromaWidth, picture.ChromaHeight);
            CopyPlane(planes[2], info.Stride1, picture.V, picture.ChromaWidth, picture.ChromaHeight);
            return state;
        }

        public void Dispose()
        {
            if (this.decoder != IntPtr.Zero)
            {
                Native.Function<Native.UninitializeFunction>(this.decoder, 1)(this.decoder);
                Native.WelsDestroyDecoder(this.decoder);
                this.decoder = IntPtr.Zero;
            }
        }

        private static void CopyPlane(IntPtr source, int stride, byte[] destination, int width, int height)
        {
            for (var row = 0; row < height; row++)
            {
                Marshal.Copy(source + row * stride, destination, row * width, width);
            }
        }
    }

    /// <summary>
    /// libopenh264's entry points, the function tables of its objects and the structures they take
    /// (laid out for 64-bit processes).
    /// </summary>
    internal static class Native
    {
        public const int TraceLevelError = 1;

        private const string Library = "libopenh264.so.7";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SetOptionFunction(IntPtr self, int option, ref int value);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int UninitializeFunction(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int EncoderInitializeFunction(IntPtr self, ref EncParamBase parameters);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int EncodeFrameFunction(IntPtr self, ref SourcePicture source, IntPtr frameBsInfo);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int DecoderInitializeFunction(IntPtr self, ref DecodingParam parameters);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int DecodeFrameNoDelayFunction(IntPtr self, byte[] source, int length, [In, Out] IntPtr[] destination, ref BufferInfo info);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WelsCreateSVCEncoder(out IntPtr encoder);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void WelsDestroySVCEncoder(IntPtr encoder);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WelsCreateDecoder(out IntPtr decoder);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void WelsDestroyDecoder(IntPtr decoder);

        /// <summary>
        /// The function in the given slot of an object's function table.
        /// </summary>
        public static T Function<T>(IntPtr self, int slot)
            where T : class
        {
            var table = Marshal.ReadIntPtr(self);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(table, slot * IntPtr.Size), typeof(T));
        }

        public static void Check(int result, string action)
        {
            if (result != 0)
            {
                throw new GeneralMediaException($"Unable to {action} (libopenh264 returned {result}).");
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EncParamBase
        {
            public int UsageType;
            public int PicWidth;
            public int PicHeight;
            public int TargetBitrate;
            public int RcMode;
            public float MaxFrameRate;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SourcePicture
        {
            public int ColorFormat;
            public int Stride0;
            public int Stride1;
            public int Stride2;
            public int Stride3;
            public IntPtr Data0;
            public IntPtr Data1;
            public IntPtr Data2;
            public IntPtr Data3;
            public int PicWidth;
            public int PicHeight;
            public long TimeStamp;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DecodingParam
        {
            public IntPtr FileNameRestructed;
            public uint CpuLoad;
            public byte TargetDqLayer;
            public int EcActiveIdc;
            public byte ParseOnly;
            public uint Size;
            public int VideoBsType;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BufferInfo
        {
            public int BufferStatus;
            public ulong InBsTimeStamp;
            public ulong OutYuvTimeStamp;
            public int Width;
            public int Height;
            public int Format;
            public int Stride0;
            public int Stride1;
            public IntPtr Dst0;
            public IntPtr Dst1;
            public IntPtr Dst2;
        }
    }
}
