// Stand-in for Microsoft Word and Excel (WINWORD.EXE and EXCEL.EXE): an x64 PE file that does
// nothing. The setup program reads only its machine type; a running Office is any process of that name.
internal static class Office
{
    private static void Main()
    {
    }
}
