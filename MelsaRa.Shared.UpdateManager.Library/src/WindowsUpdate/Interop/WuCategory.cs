/*
 * These are late-bound COM views of Windows Update categories: a collection read by Count and
 * index, whose items expose Type and Name. Both interfaces are IDispatch, so each call goes by its
 * member's DispId.
 */
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop
{
  [ComImport, Guid("81ddc1b8-9d35-47a6-b471-5b80f519223b"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface ICategory
  {
    [DispId(1610743815)] string Type { get; }
    [DispId(0)] string Name { get; }
  }

  [ComImport, Guid("3a56bfb8-576c-43f7-9335-fe4838fd7e37"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  internal interface ICategoryCollection
  {
    [DispId(1610743809)] int Count { get; }
    [DispId(0)] ICategory this[int index] { get; }
  }
}
