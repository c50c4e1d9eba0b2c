/*
 * Three modes numbered 0 to 2, with Normal as zero.
 */
namespace Obvavia.Motion8.Utils;

public enum AccMode
{
	Normal,
	StBoot,
	EsLoad,
}
