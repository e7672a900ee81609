/*
 * Declares a parameterless, void-returning delegate type for connection-lost handlers.
 */
namespace SELLERO
{
    public delegate void ConnectionLostEventDelegate();
}
