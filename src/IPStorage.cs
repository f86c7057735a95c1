/*
 * Keeps three indexes over the same AccountIpModel instances: by virtual IP, by account id and by
 * nickname. Reads go through read-only views of the concurrent dictionaries without locking. Every
 * write takes one static lock, so the three maps change together. Set replaces an account's bind,
 * and TrySetNickname renames in place the account bound to a virtual IP.
 */
using LantaDor.Models;
using LantaDor.Views;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LantaDor
{
    public class IPStorage
    {
        public IReadOnlyDictionary<uint, AccountIpModel> IpBinds => _ipBinds.AsReadOnly();
        public IReadOnlyDictionary<int, AccountIpModel> AccountIdBinds => _accountIdBinds.AsReadOnly();
        public IReadOnlyDictionary<string, AccountIpModel> NicknameBinds => _nicknameBinds.AsReadOnly();
        /// <summary>
        /// Static, so writes are serialized across all IPStorage instances, not just within one.
        /// </summary>
        static readonly object s_writeLocker = new object();
        readonly ConcurrentDictionary<uint, AccountIpModel> _ipBinds = new ConcurrentDictionary<uint, AccountIpModel>();
        readonly ConcurrentDictionary<int, AccountIpModel> _accountIdBinds = new ConcurrentDictionary<int, AccountIpModel>();
        readonly ConcurrentDictionary<string, AccountIpModel> _nicknameBinds = new ConcurrentDictionary<string, AccountIpModel>();

        /// <summary>
        /// Replacing an account's bind first removes its old nickname and IP keys that still point to
        /// the old model, so stale lookups do not find it; keys another account took stay with it.
        /// </summary>
        public void Set(AccountIpModel value)
        {
            // Id 0 is rejected. A null nickname and an IP of 0 mean "no bind", so a value with
            // both is stored only by account id.
            if (value.AccountId == 0)
            {
                throw new System.ArgumentException("account id was default", nameof(value.AccountId));
            }
            lock (s_writeLocker)
            {
                if (_accountIdBinds.TryGetValue(value.AccountId, out AccountIpModel prevBind))
                {
                    if (prevBind.Nickname != null && value.Nickname != prevBind.Nickname)
                    {
                        _nicknameBinds.TryRemove(new KeyValuePair<string, AccountIpModel>(prevBind.Nickname, prevBind));
                    }
                    if (prevBind.VirtualIp != 0 && value.VirtualIp != prevBind.VirtualIp)
                    {
                        _ipBinds.TryRemove(new KeyValuePair<uint, AccountIpModel>(prevBind.VirtualIp, prevBind));
                    }
                }
                // Indexer assignment overwrites. A nickname or IP already held by another account
                // moves to this one, while that account's id entry keeps its model.
                _accountIdBinds[value.AccountId] = value;
                if (value.Nickname != null)
                {
                    _nicknameBinds[value.Nickname] = value;
                }
                if (value.VirtualIp != 0)
                {
                    _ipBinds[value.VirtualIp] = value;
                }
            }
        }

        public void TrySetNickname(uint virtualIp, string nickname)
        {
            // An unlocked check skips the lock when nothing would change. It is repeated under the
            // lock because another writer may have changed the bind in between.
            if (!_ipBinds.TryGetValue(virtualIp, out AccountIpModel prevBind) || prevBind.Nickname == nickname)
            {
                return;
            }
            lock (s_writeLocker)
            {
                if (!_ipBinds.TryGetValue(virtualIp, out prevBind) || prevBind.Nickname == nickname)
                {
                    return;
                }
                if (prevBind.Nickname != null)
                {
                    _nicknameBinds.TryRemove(new KeyValuePair<string, AccountIpModel>(prevBind.Nickname, prevBind));
                }
                // The model is changed in place, so IpBinds and AccountIdBinds see the new
                // nickname through the same object. A null nickname only removes the old nickname
                // key.
                prevBind.Nickname = nickname;
                if (nickname != null)
                {
                    _nicknameBinds[nickname] = prevBind;
                }
            }

        }
    }
}
