// Stand-in for the Excel add-in payload, HyExcelAI.dll: its COM class, with its GUID and ProgId,
// for RegAsm to register. The add-in itself is not part of this program.
using System.Runtime.InteropServices;

namespace HyExcelAI
{
    [ComVisible(true), Guid("9D2265AB-EEC7-4DA5-93DC-87FAD6D919A8"), ProgId("HyExcelAI")]
    public class Connect
    {
    }
}
