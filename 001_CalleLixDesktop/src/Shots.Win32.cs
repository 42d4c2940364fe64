/*
 * Sequential layout mirrors the Win32 MINMAXINFO and POINT structures so window size limits can be
 * marshalled from a window message.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop;

internal static partial class Shots
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public PT Reserved, MaxSize, MaxPosition, MinTrack, MaxTrack;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PT
    {
        public int X, Y;
    }
}
