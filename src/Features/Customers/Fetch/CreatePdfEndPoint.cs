/*
 * Exposes five GET endpoints for customer and ledger lookups. Each one turns route or query-string
 * values into a MediatR query record, sends it, and a nested handler serves it by calling
 * ICustomerService and wrapping the returned FunctionResponse in a Result. Handlers share one
 * rule: a service response whose status is exactly "error" becomes a failure with code "400" and
 * the response's result text, and any exception inside a handler becomes a failure with that
 * handler's own code. The endpoint delegates then map success to 200 and failure to HandleError,
 * but they differ in what they do with exceptions that escape Send.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Asp.Versioning.Conventions;
using ImsPosLibraryCore.Models;
using CustomerLibrary.Common.Models;
using CustomerLibrary.Common.Abstracts;
using Microsoft.AspNetCore.Mvc;
using Asp.Versioning;
using Asp.Versioning.ApiExplorer;
using Asp.Versioning.Builder;
using CustomerLibrary.Features.Customers.Fetch;
using Newtonsoft.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http.HttpResults;
using static CustomerLibrary.Features.Customers.Fetch.CreatePdfEndPoint;
using Microsoft.AspNetCore.Http;

namespace CustomerLibrary.Features.Customers.Fetch;

/// <summary>
/// Holds both the route registrations and the query records and handlers they dispatch to, so a
/// request's whole path from URL to service call is in this one class.
/// </summary>
public class CreatePdfEndPoint : EndPointModuleBase
{
    /// <summary>
    /// Hands the route template, the "Customer" name and API versions 1 and 2 to the base class,
    /// yet every route mapped below is tied to version 1 only.
    /// </summary>
    public CreatePdfEndPoint() : base("api/v{apiVersion:apiVersion}", "Customer"
            , new ApiVersion(1), new ApiVersion(2))
    {
    }
    /// <inheritdoc />
    protected override void mapEndPoints(IEndpointRouteBuilder group, ApiVersionSet apiVersionSet)
    {
        // All nine values come from the query string. currentPage and maxResultCount are
        // non-nullable ints, so a missing or unparsable value is rejected by the framework with a
        // 400 before this delegate runs, while isAccounts and isPrimaryVendor are nullable and
        // simply arrive as null when absent.
        _ = group.MapGet("api/v{apiVersion:apiVersion}/getAllCustomerPaged",
            async (ISender sender,
            [FromQuery] string ptype, [FromQuery] int currentPage, [FromQuery] int maxResultCount, [FromQuery] string sort, [FromQuery] string filters, [FromQuery] int? isAccounts, [FromQuery] string path, [FromQuery] bool? isPrimaryVendor, [FromQuery] string status
            ) =>
            {
                // Only this delegate turns an exception escaping Send into Results.Problem, which
                // produces a 500 problem-details response carrying the exception message.
                try
                {
                    // Arguments are positional and must follow the record's order; sort and
                    // filters, or ptype, path and status, share a type, so swapping two of them
                    // still compiles and silently sends wrong values.
                    var query = new CustomerAllPagedQuery(
                        ptype,
                        currentPage,
                        maxResultCount,
                        sort,
                        filters,
                        isAccounts,
                        path,
                         isPrimaryVendor,
                        status);
                    // Send finds CustomerAllPagedQueryHandler through the record's IRequest type.
                    // Exceptions thrown inside that handler's try are already returned as
                    // failures, so the catch here sees only those raised outside it.
                    var result = await sender.Send(query);


                    // On success the whole FunctionResponse, including its status field, is
                    // returned as the 200 body.
                    if (result.IsSuccess)
                    {
                        return Results.Ok(result.Value);
                    }
                    else
                    {
                        // Handle the error and return an appropriate response
                        return HandleError(result);
                    }
                }
                catch (Exception ex)
                {
                    return Results.Problem(ex.Message);
                }
            }).WithTags("Customer")
        .WithApiVersionSet(apiVersionSet)
        .MapToApiVersion(1);
        // isAccounts is a non-nullable int here, unlike on the paged routes, so a request without
        // it gets a 400 from the framework.
        _ = group.MapGet("api/v{apiVersion:apiVersion}/getAllCustomer",
            async (ISender sender,
           [FromQuery] string ptype, [FromQuery] int isAccounts, [FromQuery] string path
           ) =>
            {
                try
                {
                    var query = new CustomerAllQuery(ptype, isAccounts, path);

                    var result = await sender.Send(query);

                    if (result.IsSuccess)
                    {
                        return Results.Ok(result.Value);
                    }
                    else
                    {
                        // Handle the error and return an appropriate response

                        return HandleError(result);
                    }
                }
                catch (Exception ex)
                {
                    // Rethrowing hands the exception to the ASP.NET Core pipeline instead of
                    // building a response here, so what the client sees depends on the app's
                    // exception handling.
                    throw ex;
                }
            }).WithTags("Customer")

       .WithApiVersionSet(apiVersionSet)
       .MapToApiVersion(1);

        // ptype is bound from the {ptype} route segment because its name matches the template
        // parameter; the remaining values come from the query string.
        _ = group.MapGet("api/v{apiVersion:apiVersion}/getMainSubLedgerPaged/{ptype}",
            async (ISender sender,
            string ptype, [FromQuery] int currentPage, [FromQuery] int maxResultCount, [FromQuery] string sort, [FromQuery] string filters, [FromQuery] int? isAccounts

            ) =>
            {
                try
                {
                    // This query carries no path, isPrimaryVendor or status, so ledger results
                    // cannot be filtered by those.
                    var query = new MainSubLedgerPagedQuery(
                         ptype,
                        currentPage,
                        maxResultCount,
                        sort,
                        filters,
                        isAccounts);
                    var result = await sender.Send(query);

                    if (result.IsSuccess)
                    {
                        return Results.Ok(result.Value);
                    }
                    else
                    {
                        return HandleError(result);
                    }
                }
                catch (Exception ex)
                {
                    // Same rethrow behaviour as getAllCustomer.
                    throw ex;
                }
            }).WithTags("Customer")
          .WithApiVersionSet(apiVersionSet)
          .MapToApiVersion(1);

        // acid is marked [FromQuery]; ptype has no attribute and is not in the template, so
        // minimal APIs bind it from the query string as well.
        _ = group.MapGet("api/v{apiVersion:apiVersion}/checkTransaction",
                async (ISender sender,
                    [FromQuery] string acid, string ptype




                ) =>

                {
                    try
                    {
                        var query = new CheckTransactionQuery(
                            acid,
                           ptype
                            );

                        var result = await sender.Send(query);


                        if (result.IsSuccess)
                        {
                            return Results.Ok(result.Value);
                        }
                        else
                        {
                            // Handle the error and return an appropriate response
                            return HandleError(result);

                        }
                    }
                    catch (Exception ex)
                    {
                        // Same rethrow behaviour as getAllCustomer.
                        throw ex;
                    }
                }).WithTags("Customer")
            .WithApiVersionSet(apiVersionSet)
            .MapToApiVersion(1);

        _ = group.MapGet("api/v{apiVersion:apiVersion}/getContractPriceInPartyMaster",
                async (ISender sender,
                    [FromQuery] string acid

                ) =>

                {
                    try
                    {
                        var query = new ContractPriceInPartyMasterQuery(acid);

                        var result = await sender.Send(query);


                        if (result.IsSuccess)
                        {
                            return Results.Ok(result.Value);
                        }
                        else
                        {
                            // Handle the error and return an appropriate response
                            return HandleError(result);

                        }
                    }
                    catch (Exception ex)
                    {
                        // Unlike the paged customer route, an escaping exception here yields a 400
                        // whose body is just the message text.
                        return Results.BadRequest(ex.Message);
                    }
                }).WithTags("Customer")
            .WithApiVersionSet(apiVersionSet)
            .MapToApiVersion(1);

    }
    /// <summary>
    /// Each record declares IRequest&lt;Result&lt;FunctionResponse&gt;&gt;, and that type is how
    /// MediatR pairs it with the handler class implementing IRequestHandler for the same record.
    /// </summary>
    public record CheckTransactionQuery(string acid, string ptype) : IRequest<Result<FunctionResponse>>;
    public record CustomerAllQuery(string ptype, int isAccounts, string path) : IRequest<Result<FunctionResponse>>;
    public record CustomerAllPagedQuery(string ptype, int currentPage, int maxResultCount, string sort, string filters, int? isAccounts, string path, bool? isPrimaryVendor, string status) : IRequest<Result<FunctionResponse>>;
    public record MainSubLedgerPagedQuery(string ptype, int currentPage, int maxResultCount, string sort, string filters, int? isAccounts) : IRequest<Result<FunctionResponse>>;
    public record ContractPriceInPartyMasterQuery(string acid) : IRequest<Result<FunctionResponse>>;
    public class CustomerAllQueryHandler : IRequestHandler<CustomerAllQuery, Result<FunctionResponse>>
    {
        private readonly ICustomerService _customerService;
        private readonly IHttpContextAccessor _httpContext;
        public CustomerAllQueryHandler(ICustomerService customerService, IHttpContextAccessor httpContext)
        {
            _customerService = customerService;
            _httpContext = httpContext;
        }
        /// <summary>
        /// The service response becomes a Result that the endpoint either unwraps into 200 or
        /// passes to HandleError.
        /// </summary>
        public async Task<Result<FunctionResponse>> Handle(CustomerAllQuery request, CancellationToken cancellationToken)
        {
            try
            {
                var result = await _customerService.GetAllCustomer(request.ptype, request.isAccounts, request.path);
                // The status check is an exact, case-sensitive match, so "Error" or a null status
                // counts as success. If the service returns null, reading status throws, and the
                // catch turns that into a PermissionDetailFetchFailed failure.
                if (result.status == "error")
                {
                    // The error code is the string "400", and the message is the response's result
                    // converted with ToString; a null result throws here and is caught below.
                    return Result.Failure<FunctionResponse>(new Error("400", result.result.ToString()));
                }
                return Result.Success(result);
            }
            catch (Exception ex)
            {
                // This code and message text are what HandleError receives when the service call
                // itself throws.
                return Result.Failure<FunctionResponse>(new Error("PermissionDetailFetchFailed", "Failed to fetch user permission details. " + ex.Message));
            }
        }
    }
    public class CustomerAllPagedQueryHandler : IRequestHandler<CustomerAllPagedQuery, Result<FunctionResponse>>
    {
        private readonly ICustomerService _customerService;
        public CustomerAllPagedQueryHandler(ICustomerService customerService)
        {
            _customerService = customerService;
        }
        public async Task<Result<FunctionResponse>> Handle(CustomerAllPagedQuery request, CancellationToken cancellationToken)
        {
            try
            {
                // null goes in the position between isAccounts and path, for which the query
                // record has no field; isPrimaryVendor and status follow path in the service's
                // order.
                FunctionResponse list = await _customerService.GetAllCustomerPagedList(request.ptype, request.currentPage, request.maxResultCount, request.sort, request.filters, request.isAccounts, null, request.path, request.isPrimaryVendor, request.status);
                // Same exact-match "error" rule as the other handlers, with the response's result
                // text as the failure message.
                if (list.status == "error")
                {
                    return Result.Failure<FunctionResponse>(new Error("400", list.result.ToString()));
                }

                else
                {
                    return Result.Success(list);
                }


            }
            catch (Exception ex)
            {
                // MainSubLedgerPagedQueryHandler uses the same code, so the code alone cannot tell
                // which of the two handlers failed; the message prefix is identical too.
                return Result.Failure<FunctionResponse>(new Error("LedgerGroupFetchFailed", "Failed to fetch ledger groups. " + ex.Message));
            }
        }
    }

    public class MainSubLedgerPagedQueryHandler : IRequestHandler<MainSubLedgerPagedQuery, Result<FunctionResponse>>
    {
        private readonly ICustomerService _customerService;
        public MainSubLedgerPagedQueryHandler(ICustomerService customerService)
        {
            _customerService = customerService;
        }
        public async Task<Result<FunctionResponse>> Handle(MainSubLedgerPagedQuery request, CancellationToken cancellationToken)
        {
            try
            {
                // Only the six values of the ledger query are forwarded, in the record's order.
                FunctionResponse list = await _customerService.GetMainSubLedgerPagedList(request.ptype, request.currentPage, request.maxResultCount, request.sort, request.filters, request.isAccounts);
                if (list.status == "error")
                {
                    return Result.Failure<FunctionResponse>(new Error("400", list.result.ToString()));
                }

                else
                {
                    return Result.Success(list);
                }


            }
            catch (Exception ex)
            {
                // Identical failure code and prefix as the paged customer handler.
                return Result.Failure<FunctionResponse>(new Error("LedgerGroupFetchFailed", "Failed to fetch ledger groups. " + ex.Message));
            }
        }
    }

    public class CheckTransactionQueryHandler : IRequestHandler<CheckTransactionQuery, Result<FunctionResponse>>
    {
        private readonly ICustomerService _customerService;
        public CheckTransactionQueryHandler(ICustomerService customerService)
        {
            _customerService = customerService;
        }
        public async Task<Result<FunctionResponse>> Handle(CheckTransactionQuery request, CancellationToken cancellationToken)
        {
            try
            {
                // acid and ptype are passed unchanged, so an empty or missing acid reaches the
                // service as is.
                FunctionResponse list = await _customerService.CheckTransaction(request.acid, request.ptype);
                if (list.status == "error")
                {
                    return Result.Failure<FunctionResponse>(new Error("400", list.result.ToString()));
                }

                else
                {
                    return Result.Success(list);
                }


            }
            catch (Exception ex)
            {
                // A thrown exception becomes a CheckTransactionFetchFailed failure carrying the
                // exception message.
                return Result.Failure<FunctionResponse>(new Error("CheckTransactionFetchFailed", "Failed to fetch Check Transaction. " + ex.Message));
            }
        }
    }

    public class ContractPriceInPartyMasterQueryHandeler : IRequestHandler<ContractPriceInPartyMasterQuery, Result<FunctionResponse>>
    {
        private readonly ICustomerService _customerService;
        public ContractPriceInPartyMasterQueryHandeler(ICustomerService customerService)
        {
            _customerService = customerService;
        }

        public async Task<Result<FunctionResponse>> Handle(ContractPriceInPartyMasterQuery request, CancellationToken cancellationToken)
        {
            try
            {
                // acid is the only input; no check on it happens before the service call.
                FunctionResponse list = await _customerService.GetContractPriceInPartyMaster(request.acid);
                if (list.status == "error")
                {
                    // As elsewhere, the service's result text becomes the message, and a null
                    // result throws into the catch below.
                    return Result.Failure<FunctionResponse>(new Error("400", list.result.ToString()));
                }
                else
                {
                    return Result.Success(list);
                }


            }
            catch (Exception ex)
            {
                // The failure code is specific to this handler, while the message prefix matches
                // the CheckTransaction handler's.
                return Result.Failure<FunctionResponse>(new Error("ContractPriceInPartyMasterFetchFailed", "Failed to fetch Check Transaction. " + ex.Message));
            }
        }
    }





}
