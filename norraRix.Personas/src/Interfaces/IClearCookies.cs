/*
 * Contract with one parameterless Clear method for clearing cookies.
 */
namespace norraRix.Personas.Interfaces
{
    public interface IClearCookies
    {
        void Clear();
    }
}
