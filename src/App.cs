using System.Windows;

namespace Stayover
{
    public partial class App : Application
    {
    }
}
