using System.Windows;
using Common;

namespace WeLinkWhiteBoard
{
    /// <summary>
    /// WelinkWhiteBoard.exe GROUP USER: the group name and user id, read before the window opens.
    /// Without them the board opens for drawing alone.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length >= 2)
            {
                GlobalConst.GroupName = e.Args[0];
                GlobalConst.UserName = e.Args[1];
            }
        }
    }
}
