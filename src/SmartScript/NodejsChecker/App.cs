using System.Windows;
using System.Security.Policy;

namespace SmartScript.NodejsChecker
{
	public partial class App : Application
	{

	}
}
