using System.Runtime.InteropServices;//提供了COM 互操作功能和OLE 自动化支持。包括非托管COM 组件和结构的封送处理。并且提供了内存管理功能和包装器支持。
namespace LanriZo
{
    public delegate void HotkeyEventHandler(int HotKeyID);
}
