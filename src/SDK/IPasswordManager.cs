/*
 * Finds a device's password manager by id and looks up accounts by device and name, or password
 * and OTP accounts by app info.
 */
using System.Collections.Generic;

namespace Valvavan.SDK
{
    public interface IPasswordManager
    {
        IDevicePasswordManager FindDevicePasswordManager(string deviceId);

        PmAccountModel FindAccount(string deviceId, string accountName);
        List<PmAccountModel> GetPmAccountsByAppInfo(AppInfo appInfo);
        List<PmAccountModel> GetOtpAccountsByAppInfo(AppInfo appInfo);
        void Shutdown();
    }
}
