/*
 * Declares scale kinds, link types, read modes and PLU change states; ScaleLinks are bit flags so
 * one scale can list several link types.
 */
namespace CalleLix.Application;

public enum ScaleKind { Live, Label, Simulator }

public enum ScaleLinkType { None, Serial, SerialOverTcp, Internal }

[Flags]
public enum ScaleLinks
{
    None = 0,
    Serial = 1,
    SerialOverTcp = 2,
    NativeEthernet = 4,
    Internal = 8
}

public enum ScaleReadMode { Request, Stream }

public enum PluChange { Add, Update, Unchanged }
