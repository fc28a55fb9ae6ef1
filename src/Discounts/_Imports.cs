/*
 * Declares an empty class with a protected method that does nothing.
 */
namespace Elvavex.Discounts;

public class _Imports
{
	protected void Execute() { }
}
