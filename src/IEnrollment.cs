/*
 * Lifecycle contract for enrollment that exposes a key and can restart its thread.
 */
namespace TunnelClient
{
    public interface IEnrollment
    {
        void Init();

        void Quit();

        string GetKey();

        void RestartEnrollmentThread();
    }
}
