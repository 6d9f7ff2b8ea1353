/*
 * Supply variants: BNC or Lemo connectors in 1X, 2X or 4X forms.
 */
namespace DalleVex.Om.PpcLib.Modules
{
	public enum PowerSupplyVariant
	{
		Bnc4X,
		Bnc1X,
		Lemo4X,
		Lemo1X,
		Lemo2X,
		Bnc2X,
	}
}
