/*
 * Names two item layouts; Tile has value 0 and List 1.
 */
using System.Collections.Generic;

namespace ZendaNia.Views
{
	public enum ItemsViewMode
	{
		Tile, List
	}
}
