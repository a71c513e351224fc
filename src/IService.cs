/*
 * Declares a contract for components that can be started and stopped.
 */
namespace QuaroDex
{
    interface IService
    {
        void Start();

        void Stop();
    }
}
