/*
 * Six control modes numbered 0 to 5, running from Manual through Over.
 */
namespace Obvavia.Motion8;

public enum TemperatureControlMode
{
	Manual, Low, MediumLow, MediumHigh, High, Over
}
