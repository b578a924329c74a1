/*
 * Declares checking a security password and keeping the token it yields together with an expiry
 * time, which GetToken, IsTokenExpired and ClearToken then act on.
 */
using System;
using System.Threading.Tasks;
using Talrovik.Models;

namespace Talrovik.Services
{
    public interface ISecurityKeyService
    {
        Task<bool> JudgeNeedCheckSecurityPassword(string type);
        /// <summary>
        /// The tuple carries success, a token that may be null, and the remaining time as an int.
        /// </summary>
        Task<(bool success, string? token, int remainTime)> VerifySecurityKey(string password, bool needSave = true);
        Task<(bool isSet, bool isNew)> GetSecurityKeyStatus();
        Task<int> GetSecurityKeyRemainingTime();
        Task<int> CheckSecurityKeyErrorTimes();
        string? GetToken();
        void SaveToken(string token, DateTime remainTime);
        void ClearToken();
        bool IsTokenExpired();
        void MarkNeedVerifyAgain();
        bool NeedVerifyAgain { get; }
    }
}
