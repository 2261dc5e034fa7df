namespace torbetra.Common.View.Dialog
{
    public static class DialogHelper
    {
        public static void ShowProxyConfigDialog()
        {
            new ProxyServerDialog().ShowDialog();
        }
    }
}
