/*
 * Provides optional pinyin-initials matching for product search by finding NPinyin's
 * Pinyin.GetInitials through reflection. IsAvailable probes once and caches the outcome.
 * GetPinyinInitials looks the method up again on each call and returns lowercase initials or an
 * empty string. MatchesPinyinInitials tests whether the query is a substring of those initials.
 */
using System;
using System.Reflection;

namespace FactoryManager.Utils
{
    /// <summary>
    /// 拼音辅助：使用 NPinyin.Pinyin.GetInitials 获取中文文本的拼音首字母。
    /// NPinyin.Core.dll 作为本地参考通过反射加载（运行时由环境提供）。
    /// </summary>
    internal static class PinyinHelper
    {
        private static bool? _available;

        private static bool IsAvailable
        {
            get
            {
                // The unlocked read avoids taking the lock after the first probe, and the second
                // check inside the lock keeps two threads from probing at once.
                if (_available.HasValue) return _available.Value;

                lock (_lock)
                {
                    if (_available.HasValue) return _available.Value;
                    try
                    {
                        var type = Type.GetType("NPinyin.Pinyin, NPinyin.Core");
                        if (type != null)
                        {
                            var method = type.GetMethod("GetInitials", new Type[] { typeof(string) });
                            if (method != null)
                            {
                                // A trial call with a fixed sample string confirms the method
                                // runs; if it throws, the catch marks the library unavailable from
                                // then on.
                                method.Invoke(null, new object[] { "测试" });
                                _available = true;
                            }
                            else
                            {
                                _available = false;
                            }
                        }
                        else
                        {
                            _available = false;
                        }
                    }
                    catch
                    {
                        _available = false;
                    }
                    return _available.Value;
                }
            }
        }

        /// <summary>
        /// 获取文本的拼音首字母（小写）。失败返回空字符串。
        /// </summary>
        public static string GetPinyinInitials(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Empty text or an unavailable library yields an empty string, which
            // MatchesPinyinInitials treats as no match.
            if (!IsAvailable) return string.Empty;

            try
            {
                var type = Type.GetType("NPinyin.Pinyin, NPinyin.Core");
                if (type == null) return string.Empty;

                var method = type.GetMethod("GetInitials", new Type[] { typeof(string) });
                if (method == null) return string.Empty;

                var result = method.Invoke(null, new object[] { text });
                var initials = result as string;
                // A null or non-string result also collapses to an empty string.
                return string.IsNullOrEmpty(initials) ? string.Empty : initials.ToLowerInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 检查文本的拼音首字母是否包含查询词。
        /// </summary>
        public static bool MatchesPinyinInitials(string text, string query)
        {
            // An empty query matches everything; otherwise the lowercased query must appear inside
            // the initials, so initials "tkk" match a query of "TK".
            if (string.IsNullOrEmpty(query)) return true;
            var initials = GetPinyinInitials(text);
            if (string.IsNullOrEmpty(initials)) return false;
            return initials.Contains(query.ToLowerInvariant());
        }

        /// <summary>
        /// Guards the one-time availability probe in IsAvailable.
        /// </summary>
        private static readonly object _lock = new object();
    }
}
