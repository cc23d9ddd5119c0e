/*
 * Declares an empty class with no fields or methods.
 */
namespace BusinessService
{
    public class AdStationContent
    {
    }
}
