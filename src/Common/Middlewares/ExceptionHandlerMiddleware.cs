/*
 * Wraps the rest of the request pipeline and turns any exception it throws into a JSON body that
 * holds only the exception message. BadRequestException maps to status 400 and every other
 * exception to 500, so callers read errors the same way whatever their source.
 */
using belbeDor.Activation.Socket.Common.Exceptions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace belbeDor.Activation.Socket.Common.Middlewares
{
    public class ExceptionHandlerMiddleware
    {
        private readonly RequestDelegate next;

        public ExceptionHandlerMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                await next(context);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = ex is BadRequestException ? StatusCodes.Status400BadRequest : StatusCodes.Status500InternalServerError;
                context.Response.ContentType = "application/json";
                // The anonymous type serializes as {"Message":"..."}, which is the field the tests
                // read.
                await context.Response.WriteAsync(JsonConvert.SerializeObject(new { ex.Message }));
            }
        }
    }
}
