/*
 * Exposes five read-only customer lookups as versioned minimal-API GET routes, each backed by a
 * MediatR request record and handler nested in this class. Every route builds its request from
 * query-string values, sends it through ISender, and returns 200 OK with the result's Value on
 * success or passes the failed result to HandleError. Each handler calls one ICustomerService
 * method and wraps the awaited return in Result.Success. Any thrown exception becomes a
 * Result.Failure carrying only the exception message, so service errors reach the endpoint as
 * failed results rather than exceptions.
 */
using CustomerLibrary.Common.Abstracts;
using CustomerLibrary.Common.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace CustomerLibrary.Features.Customers.Fetch
{
    public class QueryByIdCusomerEndPoint : EndPointModuleBase
    {
        /// <summary>
        /// Hands the base the versioned route prefix, the Customer tag and API versions 1 and 2,
        /// and the body adds nothing. All five routes below map only to version 1, so no route here
        /// answers to version 2.
        /// </summary>
        public QueryByIdCusomerEndPoint()
            :base("api/v{apiVersion:apiVersion}", "Customer", new Asp.Versioning.ApiVersion[] { new Asp.Versioning.ApiVersion(1), new Asp.Versioning.ApiVersion(2) }) 
        {
            
        }

        /// <summary>
        /// Registers the five GET routes on group. Each chains the same Customer tag, the
        /// apiVersionSet received here and MapToApiVersion(1). Each route text repeats the
        /// versioned prefix itself, with {apiVersion:apiVersion} filled from the URL, for example
        /// api/v1/getStreets.
        /// </summary>
        protected override void mapEndPoints(IEndpointRouteBuilder group, Asp.Versioning.Builder.ApiVersionSet apiVersionSet)
        {

            // ptype is explicitly query-bound. acid has no attribute, but minimal APIs bind a
            // plain string that is not a route segment from the query string as well, so a call
            // looks like getAllCustomerById?ptype=X&acid=Y. ISender comes from dependency
            // injection.
            group.MapGet("api/v{apiVersion:apiVersion}/getAllCustomerById", async (MediatR.ISender sender, [FromQuery] string ptype,string acid) =>
            {
            try
            {
                    // The record's positional order is (ptype, acid); its handler passes them to
                    // the service in the reverse order.
                    var result = new CustomerAllQueryById(ptype,acid);
                var value = await sender.Send(result);
                // On success the body is value.Value. Otherwise the failed Result, including one
                // built from a caught service exception, goes to the base class's HandleError.
                if (value.IsSuccess)
                {
                    return Results.Ok(value.Value);
                }
                return HandleError(value);
            }
            catch (Exception ex)
            {
                    // Exceptions raised inside a handler's try are already turned into failed
                    // Results, so only exceptions that escape sender.Send itself arrive here, and
                    // they are rethrown to the pipeline.
                    throw ex;
                }
            }).WithTags("Customer").WithApiVersionSet(apiVersionSet).MapToApiVersion(1);


            // Takes no input; the empty Municipalities record only selects MunicipalitiesHandler.
            group.MapGet("api/v{apiVersion:apiVersion}/getMunicipalities", async (MediatR.ISender sender) =>
            {
                try
                {
                    var result = new Municipalities();
                    var value = await sender.Send(result);
                    if (value.IsSuccess)
                    {
                        return Results.Ok(value.Value);
                    }
                    return HandleError(value);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }).WithTags("Customer").WithApiVersionSet(apiVersionSet).MapToApiVersion(1);



            // municipality comes from ?municipality=... and is passed to Streets with no check
            // here.
            group.MapGet("api/v{apiVersion:apiVersion}/getStreets", async (MediatR.ISender sender,[FromQuery] string municipality) =>
            {
                try
                {
                    var result = new Streets(municipality);
                    var value = await sender.Send(result);
                    if (value.IsSuccess)
                    {
                        return Results.Ok(value.Value);
                    }
                    return HandleError(value);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }).WithTags("Customer").WithApiVersionSet(apiVersionSet).MapToApiVersion(1);

            // This route and GetDueSummary take the same customerId query parameter but send
            // different requests to different service methods.
            group.MapGet("api/v{apiVersion:apiVersion}/getCustomerRateInfo", async (MediatR.ISender sender, [FromQuery] string customerId) =>
            {
                try
                {
                    var result = new CustomerRateInfo(customerId);
                    var value = await sender.Send(result);
                    if (value.IsSuccess)
                    {
                        return Results.Ok(value.Value);
                    }
                    return HandleError(value);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }).WithTags("Customer").WithApiVersionSet(apiVersionSet).MapToApiVersion(1);


            // The capitalised segment still matches lower-case URLs, because ASP.NET Core route
            // matching is case-insensitive by default.
            group.MapGet("api/v{apiVersion:apiVersion}/GetDueSummary", async (MediatR.ISender sender, [FromQuery] string customerId) =>
            {
                try
                {
                    var result = new GetCustomerDue(customerId);
                    var value = await sender.Send(result);
                    if (value.IsSuccess)
                    {
                        return Results.Ok(value.Value);
                    }
                    return HandleError(value);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }).WithTags("Customer").WithApiVersionSet(apiVersionSet).MapToApiVersion(1);



        }

        /// <summary>
        /// MediatR dispatches by request type, so the Result&lt;FunctionResponse&gt; response type
        /// pairs this record with CustomerAllQueryByIdQueryHandler.
        /// </summary>
        public record CustomerAllQueryById(string ptype, string acid): MediatR.IRequest<Result<FunctionResponse>> { }

      
        /// <summary>
        /// This handler forwards acid and ptype to ICustomerService.GetCustomerData.
        /// </summary>
        public class CustomerAllQueryByIdQueryHandler : MediatR.IRequestHandler<CustomerAllQueryById, Result<FunctionResponse>>
        {
            private readonly ICustomerService _customerService;
            private readonly IHttpContextAccessor _httpContext;


            public CustomerAllQueryByIdQueryHandler(ICustomerService customerService, IHttpContextAccessor httpContext)
            {
                _customerService = customerService;
                _httpContext = httpContext;
            }

            public async Task<Result<FunctionResponse>> Handle(CustomerAllQueryById request, CancellationToken cancellationToken)
            {
                try
                {

                    // acid goes first and ptype second, in GetCustomerData's parameter order
                    // rather than the record's. Swapping them here would silently send each value
                    // as the other.
                    return Result.Success(await _customerService.GetCustomerData(request.acid, request.ptype));

                }
                catch (Exception ex)
                {
                    // Only ex.Message survives; the exception type and stack trace are dropped,
                    // and the second Error argument is null.
                    return Result.Failure<FunctionResponse>(new Error($"{ex.Message}", null));
                }

            }

        }


        public record CustomerRateInfo(string customerId) : MediatR.IRequest<Result<FunctionResponse>> { }


        /// <summary>
        /// Follows the same call, wrap and catch pattern as the other handlers, with one
        /// ICustomerService dependency.
        /// </summary>
        public class CustomerRateInfoHandler : MediatR.IRequestHandler<CustomerRateInfo, Result<FunctionResponse>>
        {
            private readonly ICustomerService _customerService;

            public CustomerRateInfoHandler(ICustomerService customerService)
            {
                _customerService = customerService;
            }

            public async Task<Result<FunctionResponse>> Handle(CustomerRateInfo request, CancellationToken cancellationToken)
            {
                try
                {

                    // customerId is forwarded unchanged, and the awaited response becomes the
                    // success value.
                    return Result.Success(await _customerService.GetCustomerRateInfo(request.customerId));

                }
                catch (Exception ex)
                {
                    return Result.Failure<FunctionResponse>(new Error($"{ex.Message}", null));
                }

            }

        }


        public record GetCustomerDue(string customerId) : MediatR.IRequest<Result<FunctionResponse>> { }


        /// <summary>
        /// MediatR pairs this handler with GetCustomerDue through its
        /// IRequestHandler&lt;GetCustomerDue, ...&gt; declaration, not through the class name.
        /// </summary>
        public class CustomerDueHandler : MediatR.IRequestHandler<GetCustomerDue, Result<FunctionResponse>>
        {
            private readonly ICustomerService _customerService;

            public CustomerDueHandler(ICustomerService customerService)
            {
                _customerService = customerService;
            }

            public async Task<Result<FunctionResponse>> Handle(GetCustomerDue request, CancellationToken cancellationToken)
            {
                try
                {

                    // Forwards customerId to GetDueSummary and wraps the awaited response as the
                    // success value.
                    return Result.Success(await _customerService.GetDueSummary(request.customerId));

                }
                catch (Exception ex)
                {
                    return Result.Failure<FunctionResponse>(new Error($"{ex.Message}", null));
                }

            }

        }


        public record Municipalities():MediatR.IRequest<Result<FunctionResponse>>{ }


        public class MunicipalitiesHandler:MediatR.IRequestHandler<Municipalities,Result<FunctionResponse>>
        {
            private readonly ICustomerService _customerService;
            public MunicipalitiesHandler(ICustomerService customerService)
            {
                _customerService = customerService;
            }
             
            public async Task<Result<FunctionResponse>> Handle(Municipalities request, CancellationToken cancellationToken)
            {
                try
                {
                    // GetMunicipalities takes no arguments, so this result depends only on the
                    // service.
                    return Result.Success(await _customerService.GetMunicipalities());

                }
                catch (Exception ex)
                {
                    return Result.Failure<FunctionResponse>(new Error($"{ex.Message}", null));
                }
            }
        }


        public record Streets(string municipality) : MediatR.IRequest<Result<FunctionResponse>> { }


        public class StreetsHandler : MediatR.IRequestHandler<Streets, Result<FunctionResponse>>
        {
            private readonly ICustomerService _customerService;
            public StreetsHandler(ICustomerService customerService)
            {
                _customerService = customerService;
            }

            public async Task<Result<FunctionResponse>> Handle(Streets request, CancellationToken cancellationToken)
            {
                try
                {
                    // The municipality string from the query is forwarded unchanged to GetStreets.
                    return Result.Success(await _customerService.GetStreets(request.municipality));

                }
                catch (Exception ex)
                {
                    // Failure here keeps only the exception message, so the endpoint cannot tell
                    // different service errors apart by type.
                    return Result.Failure<FunctionResponse>(new Error($"{ex.Message}", null));
                }
            }
        }


    }
}
