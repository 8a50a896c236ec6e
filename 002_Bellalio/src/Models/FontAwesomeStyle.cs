/*
 * Three icon style families, named Solid, Regular and Brands.
 */
namespace Bellalio.Models;

public enum FontAwesomeStyle
{
    Solid,
    Regular,
    Brands
}
