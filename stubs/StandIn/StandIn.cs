// Stand-in for DataScan.exe, the program that app.msi installs and the setup launches,
// and for Microsoft's WebView2Setup.exe bootstrapper: it starts and exits, doing nothing.
static class StandIn
{
    static void Main() { }
}
