/*
 * Declares an empty class with a parameterless constructor and a blank designer category
 * attribute.
 */
using System.ComponentModel;

namespace SbFwUpdate
{
	[DesignerCategory("")]
	class BlockWizardDevice
	{
		public BlockWizardDevice ()
		{
		}
	}
}
