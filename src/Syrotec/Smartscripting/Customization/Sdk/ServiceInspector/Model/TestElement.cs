/*
 * Holds one check result: a pass or fail flag and its report text, given directly or built from a
 * name plus the message matching the flag.
 */
namespace Syrotec.Smartscripting.Customization.Sdk.ServiceInspector.Model
{
	internal class TestElement
	{
		public string Name { get; private set; }

		public bool Status { get; private set; }

		public string Description { get; private set; }

		/// <summary>
		/// TestElement instance constructor
		/// </summary>
		public TestElement(string description, bool status)
		{
			Description = description;
			Status = status;
		}

		/// <summary>
		/// TestElement instance constructor
		/// </summary>
		public TestElement(string name, string descriptionPassed, string descriptionFailed, bool status)
		{
			Name = name;
			Status = status;
			string text = Status ? descriptionPassed : descriptionFailed;
			// Example: name "cert directory" with status true gives "cert directory is into the
			// package folder".
			Description = string.Format("{0} {1}", Name, text);
		}
	}
}
