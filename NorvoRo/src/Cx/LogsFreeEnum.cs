/*
 * Names two storage kinds: NAND as 0 and SD as 1.
 */
namespace NorvoRo.Cx
{
	public enum LogsFreeEnum: int
	{
		NAND = 0,
		SD,
	}
}
