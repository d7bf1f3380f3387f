using System;
using System.Reflection;

namespace ClientUI
{
	public class AssemblyInfo
	{
		Type myType;
		public AssemblyInfo()
		{
			myType = typeof(Program);
		}

		public string Product
		{
			get
			{
				Type attType = typeof(AssemblyProductAttribute);
				Object[] attributes = myType.Assembly.GetCustomAttributes(attType, false);
				AssemblyProductAttribute attribute = (AssemblyProductAttribute)attributes[0];
				return attribute.Product;
			}
		}


		public string Title
		{
			get
			{
				Type attType = typeof(AssemblyTitleAttribute);
				Object[] attributes = myType.Assembly.GetCustomAttributes(attType, false);
				AssemblyTitleAttribute attribute = (AssemblyTitleAttribute)attributes[0];
				return attribute.Title;
			}
		}

		public string Version
		{
			get
			{
				return myType.Assembly.GetName().Version.ToString();

			}
		}
	}
}
