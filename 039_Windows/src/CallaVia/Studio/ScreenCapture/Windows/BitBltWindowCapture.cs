/*
 * Captures one window's client area on a background thread. Each tick draws the window into a GDI
 * memory bitmap with PrintWindow, or with BitBlt from the window's DC if that fails, optionally
 * draws the cursor, copies the pixels out as top-down 32-bit BGRA into one of two pinned buffers,
 * and raises FrameReady with a pointer into that buffer. Start publishes a Fallback route status,
 * and the first delivered frame switches it to Active. GDI resources are rebuilt when the client
 * size changes and freed by Stop or when the loop exits, which also happens when the process check
 * fails.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using CallaVia.Studio.ScreenCapture.Models;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.ScreenCapture.Windows
{
    public sealed class BitBltWindowCapture : IScreenCaptureEngine, ICaptureRouteTelemetrySource
    {
        private readonly CaptureWindow _window;
        private readonly CallaVia.Studio.Core.CaptureRouteTelemetry _routeTelemetry = new();
        private readonly CaptureFallbackReason _fallbackReason;
        private readonly string? _fallbackDetail;

        /// <summary>
        /// Memory DC, its selected bitmap, and the bitmap it held before selection; InitializeGdi
        /// creates them and CleanupGdi frees them.
        /// </summary>
        private nint _hdcMem;
        private nint _hBitmap;
        private nint _oldBitmap;

        /// <summary>
        /// Two pinned buffers used in turn; _activeBuffer holds the slot that was published last,
        /// and the next capture writes into the other one.
        /// </summary>
        private byte[]? _bufferA;
        private byte[]? _bufferB;
        private volatile int _activeBuffer;

        /// <summary>
        /// Client size that the GDI resources were built for; a different size on the next tick
        /// triggers a rebuild.
        /// </summary>
        private int _captureWidth;
        private int _captureHeight;

        private Thread? _captureThread;
        /// <summary>
        /// Set by Stop, or by the capture thread itself when the process check fails; the loop
        /// tests it once per tick.
        /// </summary>
        private volatile bool _stopRequested;
        public bool IsCapturing { get; private set; }

        public bool CaptureCursor { get; set; } = true;
        public int TargetFps { get; set; } = 30;

        public event Action<MappedBgraFrame>? FrameReady;
        public event Action<CallaVia.Studio.Core.CaptureRouteSnapshot>? CaptureRouteChanged
        {
            add => _routeTelemetry.Changed += value;
            remove => _routeTelemetry.Changed -= value;
        }

        public BitBltWindowCapture(
            CaptureWindow window,
            CaptureFallbackReason fallbackReason = CaptureFallbackReason.CaptureFailed,
            string? fallbackDetail = null)
        {
            _window = window;
            _fallbackReason = fallbackReason;
            _fallbackDetail = fallbackDetail;
        }

        public void Start()
        {
            // Start does nothing while a capture is running; IsCapturing also turns false when the
            // loop ends on its own, so Start can run again after that.
            if (IsCapturing) return;
            PublishCpuRoute(CaptureRouteStatus.Fallback);
            _stopRequested = false;
            _captureThread = new Thread(CaptureLoop)
            {
                IsBackground = true,
                Name = "BitBlt-" + _window.ProcessName,
                Priority = ThreadPriority.AboveNormal
            };
            IsCapturing = true;
            _captureThread.Start();
        }

        public void Stop()
        {
            _stopRequested = true;
            // The join gives up after two seconds; if the loop is still running then, the GDI
            // handles are left to the finally block in CaptureLoop, which frees them on exit.
            var joined = _captureThread?.Join(TimeSpan.FromSeconds(2)) ?? true;
            _captureThread = null;
            IsCapturing = false;
            if (joined) CleanupGdi();
        }

        private void CaptureLoop()
        {
            try
            {
                // TargetFps is read only once, when the loop starts. At 30 fps the interval is
                // 1000/30 = 33 ms, so a 10 ms capture is followed by 23 ms of sleep. Values below
                // 1 are treated as 1.
                var frameIntervalMs = 1000 / Math.Max(TargetFps, 1);
                while (!_stopRequested)
                {
                    var sw = Stopwatch.StartNew();
                    // A failing frame, including an overflow in checked stride math, is swallowed
                    // so that one bad tick doesn't end the capture.
                    try { CaptureFrame(); }
                    catch (Exception) { }

                    var elapsed = (int)sw.ElapsedMilliseconds;
                    var sleepMs = frameIntervalMs - elapsed;
                    if (sleepMs > 0) Thread.Sleep(sleepMs);
                }
            }
            finally
            {
                IsCapturing = false;
                CleanupGdi();
            }
        }

        private unsafe void CaptureFrame()
        {
            var hwnd = _window.Handle;

            // When the check fails, the loop is asked to end rather than capture pixels for this
            // handle.
            if (!CaptureTargetMatcher.HasMatchingNativeWindowProcess(
                _window,
                WindowsCapturedWindowPointerNativeApi.Instance))
            {
                _stopRequested = true;
                return;
            }

            // A minimized window produces no frame, but the loop keeps running.
            if (IsIconic(hwnd)) return;

            GetClientRect(hwnd, out RECT clientRect);
            var w = clientRect.Right - clientRect.Left;
            var h = clientRect.Bottom - clientRect.Top;
            if (w <= 0 || h <= 0) return;

            // 分辨率变更，重建 GDI 资源
            if (w != _captureWidth || h != _captureHeight || _hdcMem == nint.Zero)
            {
                CleanupGdi();
                _captureWidth = w;
                _captureHeight = h;
                InitializeGdi(w, h);
            }

            // Covers a failed DC or bitmap creation; the tick is skipped and creation is tried
            // again on the next tick.
            if (_hdcMem == nint.Zero || _hBitmap == nint.Zero) return;

            // PW_CLIENTONLY | PW_RENDERFULLCONTENT = 0x00000003
            var printResult = PrintWindow(hwnd, _hdcMem, 3);

            // PrintWindow 失败时降级 BitBlt
            if (!printResult)
            {
                // Once a DC is obtained, printResult becomes true, so the frame continues whatever
                // BitBlt returns.
                var srcDC = GetDC(hwnd);
                if (srcDC != nint.Zero)
                {
                    BitBlt(_hdcMem, 0, 0, w, h, srcDC, 0, 0, SRCCOPY);
                    ReleaseDC(hwnd, srcDC);
                    printResult = true;
                }
            }

            if (!printResult) return;

            // The cursor is drawn into the memory DC before the pixels are read, so it becomes
            // part of the frame.
            if (CaptureCursor)
            {
                DrawCursor(hwnd, w, h);
            }

            // Four bytes per pixel; 1920×1080 gives 8,294,400 bytes. When active is 0 this writes
            // B, and otherwise A. A buffer larger than needed is reused, and only a missing or
            // short one is replaced in its own slot.
            var bufferSize = w * h * 4;
            var buffer = _activeBuffer == 0 ? _bufferB : _bufferA;
            if (buffer == null || buffer.Length < bufferSize)
            {
                buffer = GC.AllocateArray<byte>(bufferSize, pinned: true);
                if (_activeBuffer == 0) _bufferB = buffer;
                else _bufferA = buffer;
            }

            // A negative biHeight asks for top-down rows. 32-bit BI_RGB rows need no padding, so
            // the stride is exactly w*4.
            var bmi = new BITMAPINFO
            {
                bmiHeader = new BitBltWindowCapture.BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<BitBltWindowCapture.BITMAPINFOHEADER>(),
                    biWidth = w,
                    biHeight = -h,
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = 0 // BI_RGB
                }
            };

            int lines;
            fixed (byte* pBits = buffer)
            {
                // Usage 0 is DIB_RGB_COLORS. The return value is the number of scan lines copied,
                // and anything short of h drops the frame.
                lines = GetDIBits(_hdcMem, _hBitmap, 0, (uint)h, (nint)pBits, ref bmi, 0);
            }
            if (lines != h) return;

            // Checked again after the copy, so pixels are not handed on if the window's process no
            // longer matches.
            if (!CaptureTargetMatcher.HasMatchingNativeWindowProcess(
                _window,
                WindowsCapturedWindowPointerNativeApi.Instance))
            {
                _stopRequested = true;
                return;
            }

            // After the flip, the active slot is the buffer just written: active 0 wrote B, flips
            // to 1, and B is published.
            _activeBuffer = _activeBuffer == 0 ? 1 : 0;

            // Publishes Active only when the telemetry differs, so steady frames don't republish
            // the route.
            if (_routeTelemetry.CurrentBackend != CallaVia.Studio.Core.CaptureRouteBackend.CpuBitBlt ||
                _routeTelemetry.CurrentStatus != CaptureRouteStatus.Active ||
                _routeTelemetry.CurrentFallbackReason != _fallbackReason)
            {
                PublishCpuRoute(CaptureRouteStatus.Active);
            }

            var frameBuffer = _activeBuffer == 0 ? _bufferA : _bufferB;
            if (frameBuffer != null)
            {
                fixed (byte* pBuffer = frameBuffer)
                {
                    // The pointer targets a buffer that is rewritten two captures later, or
                    // replaced on resize, so a handler that keeps pixels past the call needs its
                    // own copy.
                    FrameReady?.Invoke(new MappedBgraFrame(
                        (nint)pBuffer,
                        w,
                        h,
                        checked(w * 4),
                        WindowsCaptureSurfaceDescriptors.OpaqueSdrBgra));
                }
            }
        }

        public CallaVia.Studio.Core.CaptureRouteSnapshot GetCaptureRouteSnapshot()
            => _routeTelemetry.GetSnapshot();

        /// <summary>
        /// Every observation names the CPU BitBlt backend with a CPU-mapped transfer and no device
        /// relationship, and carries the fallback reason and detail given to the constructor.
        /// </summary>
        private void PublishCpuRoute(CaptureRouteStatus status)
        {
            _routeTelemetry.Publish(new CallaVia.Studio.Core.CaptureRouteObservation(
                CallaVia.Studio.Core.CaptureRouteBackend.CpuBitBlt,
                status,
                CallaVia.Studio.Core.CaptureTransferKind.CpuMapped,
                CallaVia.Studio.Core.CaptureDeviceRelationship.None,
                _fallbackReason,
                FallbackDetail: _fallbackDetail));
        }

        /// <summary>
        /// The screen DC serves as the compatibility reference for the bitmap's format and is
        /// released right away. The previously selected bitmap is saved so CleanupGdi can restore
        /// it. Both buffers are reallocated at the new size.
        /// </summary>
        private void InitializeGdi(int width, int height)
        {
            var hdcScreen = GetDC(nint.Zero);
            _hdcMem = CreateCompatibleDC(hdcScreen);
            _hBitmap = CreateCompatibleBitmap(hdcScreen, width, height);
            _oldBitmap = SelectObject(_hdcMem, _hBitmap);
            ReleaseDC(nint.Zero, hdcScreen);

            var bufferSize = width * height * 4;
            _bufferA = GC.AllocateArray<byte>(bufferSize, pinned: true);
            _bufferB = GC.AllocateArray<byte>(bufferSize, pinned: true);
        }

        /// <summary>
        /// The original bitmap is put back before the DC is deleted, so the capture bitmap isn't
        /// selected while it is deleted. Handles are zeroed, so a second call does nothing.
        /// </summary>
        private void CleanupGdi()
        {
            if (_hdcMem != nint.Zero)
            {
                if (_oldBitmap != nint.Zero)
                {
                    SelectObject(_hdcMem, _oldBitmap);
                }
                DeleteDC(_hdcMem);
                _hdcMem = nint.Zero;
            }
            if (_hBitmap != nint.Zero)
            {
                DeleteObject(_hBitmap);
                _hBitmap = nint.Zero;
            }
            _oldBitmap = nint.Zero;
        }

        private void DrawCursor(nint hwnd, int width, int height)
        {
            // The cursor is drawn only when the captured window is the foreground window.
            if (GetForegroundWindow() != hwnd) return; // 前台检测
            
            var ci = new CURSORINFO { cbSize = (uint)Marshal.SizeOf<CURSORINFO>() };
            // Flags 0 means the cursor is hidden. cbSize must be set before the call.
            if (!GetCursorInfo(ref ci) || ci.flags == 0) return;

            var point = ci.ptScreenPos;
            if (!ScreenToClient(hwnd, ref point)) return;
            // Positions outside the client area, after conversion to client coordinates, are not
            // drawn.
            if (point.X < 0 || point.Y < 0 || point.X >= width || point.Y >= height) return;

            // The hotspot is subtracted so the cursor's tip lands on the pointer position; a
            // cursor at (100,50) with hotspot (8,8) is drawn at (92,42). GetIconInfo creates the
            // mask and color bitmaps, and they are deleted here.
            if (GetIconInfo(ci.hCursor, out ICONINFO info))
            {
                point.X -= (int)info.xHotspot;
                point.Y -= (int)info.yHotspot;
                if (info.hbmMask != nint.Zero) DeleteObject(info.hbmMask);
                if (info.hbmColor != nint.Zero) DeleteObject(info.hbmColor);
            }

            // Flag 3 is DI_NORMAL (mask and image).
            DrawIconEx(_hdcMem, point.X, point.Y, ci.hCursor, 0, 0, 0, nint.Zero, 3);
        }

        /// <summary>
        /// Disposal only stops the capture, which frees the GDI resources when the thread joins.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        // ===== P/Invoke =====

        const uint SRCCOPY = 0x00CC0020;

        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool IsIconic(nint hwnd);

        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetClientRect(nint hwnd, out RECT lpRect);

        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        static extern nint GetDC(nint hwnd);

        [DllImport("user32.dll")]
        static extern int ReleaseDC(nint hwnd, nint hdc);

        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool PrintWindow(nint hwnd, nint hdcBlt, uint nFlags);

        [DllImport("gdi32.dll")]
        static extern nint CreateCompatibleDC(nint hdc);

        [DllImport("gdi32.dll")]
        static extern nint CreateCompatibleBitmap(nint hdc, int nWidth, int nHeight);

        [DllImport("gdi32.dll")]
        static extern nint SelectObject(nint hdc, nint hgdiobj);

        [DllImport("gdi32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool BitBlt(nint hdcDest, int nXDest, int nYDest,
            int nWidth, int nHeight, nint hdcSrc, int nXSrc, int nYSrc, uint dwRop);

        [DllImport("gdi32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool DeleteDC(nint hdc);

        [DllImport("gdi32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool DeleteObject(nint hObject);

        [DllImport("gdi32.dll")]
        static extern int GetDIBits(nint hdc, nint hbmp, uint uStartScan, uint cScanLines,
            nint lpvBits, ref BITMAPINFO lpbi, uint uUsage);

        [DllImport("user32.dll")]
        static extern nint GetForegroundWindow();

        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetCursorInfo(ref CURSORINFO pci);

        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool ScreenToClient(nint hwnd, ref POINT lpPoint);

        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetIconInfo(nint hIcon, out ICONINFO piconinfo);

        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool DrawIconEx(nint hdc, int xLeft, int yTop, nint hIcon, int cxWidth, int cyWidth, uint istepIfAniCur, nint hbrFlickerFreeDraw, uint diFlags);

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        struct CURSORINFO
        {
            public uint cbSize;
            public uint flags;
            public nint hCursor;
            public POINT ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ICONINFO
        {
            /// <summary>
            /// Marshalled as a 4-byte BOOL so the fields after it line up with the native layout.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool fIcon;
            public uint xHotspot;
            public uint yHotspot;
            public nint hbmMask;
            public nint hbmColor;
        }

        /// <summary>
        /// Field order and sizes follow the Win32 header; biSize is filled in with Marshal.SizeOf
        /// of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        /// <summary>
        /// Holds only the header with no color table, which 32-bit BI_RGB requests do not use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BITMAPINFO
        {
            public BitBltWindowCapture.BITMAPINFOHEADER bmiHeader;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WINDOWPLACEMENT
        {
            public uint length;
            public uint flags;
            public uint showCmd;
            public int ptMinPositionX;
            public int ptMinPositionY;
            public int ptMaxPositionX;
            public int ptMaxPositionY;
            public BitBltWindowCapture.RECT rcNormalPosition;
        }
    }
}
