/*
 * The two COM interfaces that an Office host calls on the add-in: IDTExtensibility2 for loading
 * and unloading, and IRibbonExtensibility for the ribbon XML. They are declared here with the
 * host's interface ids, since the project references no Office library.
 */
using System;
using System.Runtime.InteropServices;

namespace TalbeRa.OfficeAddin
{
    /// <summary>Carga e descarga do suplemento pelo programa do Office.</summary>
    [ComImport]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        [DispId(1)]
        void OnConnection(object application, int connectMode, object addInInst, ref Array custom);

        [DispId(2)]
        void OnDisconnection(int removeMode, ref Array custom);

        [DispId(3)]
        void OnAddInsUpdate(ref Array custom);

        [DispId(4)]
        void OnStartupComplete(ref Array custom);

        [DispId(5)]
        void OnBeginShutdown(ref Array custom);
    }

    /// <summary>O XML do ribbon de cada tipo de janela.</summary>
    [ComImport]
    [Guid("000C0396-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRibbonExtensibility
    {
        [DispId(1)]
        string GetCustomUI(string ribbonId);
    }
}
