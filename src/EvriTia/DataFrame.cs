/*
 * Declares an empty public class with only a do-nothing constructor.
 */
namespace EvriTia
{
    public class DataFrame
    {
        public DataFrame()
        {
            
        }
    }
}
