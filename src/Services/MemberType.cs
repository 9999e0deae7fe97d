/*
 * Declares the membership plan kinds: trial, day, month and year, and None for no membership.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;

namespace VeldaRex.Services;

public enum MemberType
{
    Trial,      // 试用会员
    Day,        // 日会员
    Month,      // 月会员
    Year,       // 年会员
    None        // 无会员
}
