/*
 * Names two performance choices, Low and Custom.
 */
namespace BrilaLix.Common
{
	public enum PerformanceSetting
	{
		Low,
		Custom
	}
}
