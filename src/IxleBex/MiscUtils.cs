using System.Net;

namespace IxleBex
{
    static class MiscUtils
    {
        /// <summary>
        /// Whether the cloud's API address answers within a few seconds. Any HTTP answer counts,
        /// an error status included; no answer at all does not.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            try
            {
                var request = WebRequest.Create(AppSetting.Instance.CloudApiAddress);
                request.Timeout = 3000;
                using (request.GetResponse())
                    return true;
            }
            catch (WebException e)
            {
                e.Response?.Dispose();
                return e.Response != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
