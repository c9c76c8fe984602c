/*
 * Gives controllers a JSON envelope of code, message and data; when data is an exception, a zero
 * code becomes 500, a null message takes the exception's message and data is dropped.
 */
using Microsoft.AspNetCore.Mvc;

namespace Cysano.NCube.Controllers;

/// <summary>
/// 控制器基类
/// </summary>
public abstract class CysanoControllerBaseX : Controller
{
    /// <summary>返回 JSON：{ code, message, data }，数据为异常时返回其消息且不带数据</summary>
    [NonAction]
    public virtual ActionResult Json(Int32 code, String message, Object data)
    {
        if (data is Exception ex)
        {
            if (code == 0) code = 500;
            message ??= ex.Message;
            data = null;
        }

        return Json(new { code, message, data });
    }
}
