// Stand-in for the Word add-in payload, HyWordAI.dll: its two COM classes, with their GUIDs and
// ProgIds, for RegAsm to register. The add-in itself is not part of this program.
using System.Runtime.InteropServices;

namespace HyWordAI
{
    [ComVisible(true), Guid("9ED3E63C-239B-495F-B9F0-9AD42741A53B"), ProgId("HyWordAI")]
    public class Connect
    {
    }

    [ComVisible(true), Guid("D209E612-6508-49BD-B4BE-7993CCE4E54D"), ProgId("HyWordAI.AddInUtilities")]
    public class AddInUtilities
    {
    }
}
