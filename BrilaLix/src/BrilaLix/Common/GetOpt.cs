using System.Reflection;

namespace BrilaLix.Common
{
	/// <summary>
	/// Base of a command line's options: each public field of the subclass is set from
	/// "-fieldName value" (string) or "-fieldName" (bool). args[0] is the operation word.
	/// </summary>
	public class GetOpt
	{
		public void Parse(string[] args)
		{
			for (int i = 1; args != null && i < args.Length; i++)
			{
				FieldInfo field = args[i].StartsWith("-") ? GetType().GetField(args[i].Substring(1)) : null;
				if (field == null)
				{
					Logger.Warning("Ignoring argument: " + args[i]);
				}
				else if (field.FieldType == typeof(bool))
				{
					field.SetValue(this, true);
				}
				else if (i + 1 < args.Length)
				{
					field.SetValue(this, args[++i]);
				}
			}
		}
	}
}
