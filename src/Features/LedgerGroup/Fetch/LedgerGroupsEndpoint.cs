/*
 * Exposes five read-only ledger group routes, all mapped to API version 1, plus the MediatR
 * request records and handlers behind them. Each route puts its query string or JSON body into a
 * request record, sends it through ISender, and turns the Result into 200 with the value or into
 * the base class's error response. Each handler calls ILedgerGroupService and turns a response
 * whose status is "error", or any thrown exception, into a failed Result. The two list handlers
 * also convert the returned DataSet's first table into an Excel workbook and replace the response
 * payload with that workbook as a Base64 string.
 */
using Asp.Versioning;
using Asp.Versioning.Conventions;
using Carter;
using CustomerLibrary.Common.Abstracts;
using CustomerLibrary.Common.Models;
using ImsPosLibraryCore.BusinessModels;
using ImsPosLibraryCore.Models;
using MediatR;
using CustomerLibrary.Domain.Entity;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using ClosedXML.Excel;
using System.Data;

namespace CustomerLibrary.Features.LedgerGroup.Fetch
{

    public class LedgerGroupsEndpoint : EndPointModuleBase
    {
        /// <summary>
        /// Passes a versioned route template, the group name and versions 1 and 2 to the base
        /// class; each route below is mapped only to version 1.
        /// </summary>
        public LedgerGroupsEndpoint() : base("api/v{apiVersion:apiVersion}", "LedgerGroup", new ApiVersion[] { new ApiVersion(1), new ApiVersion(2) })
        {
        }

        protected override void mapEndPoints(IEndpointRouteBuilder group, Asp.Versioning.Builder.ApiVersionSet apiVersionSet)
        {
            // The int parameters are not nullable, so a missing or non-numeric currentPage or
            // maxResultCount is rejected during binding before this lambda runs; sort, filters and
            // path go to the service unchanged.
            group.MapGet("api/v{apiVersion:apiVersion}/getLedgerGroupsPaged", async (ISender sender, [FromQuery] int currentPage, [FromQuery] int maxResultCount, [FromQuery] string sort, [FromQuery] string filters, [FromQuery] string path) =>
            {
                try
                {
                    var method = new GetAllLedgerGroupsPagedQuery(currentPage, maxResultCount, sort, filters, path);
                    var result = await sender.Send(method);

                    // A failed Result, including the ones handlers build from caught exceptions,
                    // goes to HandleError; only exceptions that escape Send reach the catch below.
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
                    // Results.Problem defaults to status 500 and puts the exception message in the
                    // problem details, so anything thrown while dispatching the request is
                    // reported this way.
                    return Results.Problem(ex.Message);
                }
            }).WithTags("LedgerGroups").WithApiVersionSet(apiVersionSet).MapToApiVersion(1);

            // Unlike the paged route, this one takes only path, so paging, sorting and filtering
            // are left to the service.
            group.MapGet("api/v{apiVersion:apiVersion}/getLedgerGroups", async (ISender sender, [FromQuery] string path) =>
            {
                try
                {
                    var method = new GetAllLedgerGroupsQuery(path);
                    var result = await sender.Send(method);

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
                    return Results.Problem(ex.Message);
                }
            }).WithTags("LedgerGroups").WithApiVersionSet(apiVersionSet).MapToApiVersion(1);

            // The acid value is passed through as given, with no check for an empty or missing
            // value here.
            group.MapGet("api/v{apiVersion:apiVersion}/getLedgerGroup", async (ISender sender, [FromQuery] string acid) =>
            {
                try
                {
                    var method = new GetLedgerGroupQuery(acid);
                    var result = await sender.Send(method);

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
                    return Results.Problem(ex.Message);
                }
            }).WithTags("LedgerGroups").WithApiVersionSet(apiVersionSet).MapToApiVersion(1);

            // POST is used because the filter arrives as a JSON body; on success the response
            // value holds a Base64 Excel workbook in place of the raw data.
            group.MapPost("api/v{apiVersion:apiVersion}/getAllLegerList", async (ISender sender, [FromBody] FunctionRequest<ExportLedgerFilterDto> filterObj) =>
            {
                try
                {
                    var method = new GetAllLedgerListQuery(filterObj);
                    var result = await sender.Send(method);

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
                    return Results.Problem(ex.Message);
                }
            }).WithTags("LedgerGroups").WithApiVersionSet(apiVersionSet).MapToApiVersion(1);

            // Same request and response shape as the list route above, with a different filter
            // type and service call.
            group.MapPost("api/v{apiVersion:apiVersion}/getLedgerByFilter", async (ISender sender, [FromBody] FunctionRequest<LedgerFilterDto> filterObj) =>
            {
                try
                {
                    var method = new GetLedgerByFilterQuery(filterObj);
                    var result = await sender.Send(method);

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
                    return Results.Problem(ex.Message);
                }
            }).WithTags("LedgerGroups").WithApiVersionSet(apiVersionSet).MapToApiVersion(1);
        }


        /// <summary>
        /// These records only carry the bound values to their handlers; MediatR picks the handler
        /// by the record type.
        /// </summary>
        public record GetAllLedgerGroupsPagedQuery(int currentPage, int maxResultCount, string sort, string filters, string path) : IRequest<Result<FunctionResponse>>;
        public record GetAllLedgerGroupsQuery(string path) : IRequest<Result<FunctionResponse>>;
        public record GetLedgerGroupQuery(string acid) : IRequest<Result<FunctionResponse>>;

        public record GetAllLedgerListQuery(FunctionRequest<ExportLedgerFilterDto> filterObj) : IRequest<Result<FunctionResponse>>;
        public record GetLedgerByFilterQuery(FunctionRequest<LedgerFilterDto> filterObj) : IRequest<Result<FunctionResponse>>;

        /// <summary>
        /// Forwards the paging arguments to the service and checks only the response status, not
        /// its payload.
        /// </summary>
        public class GetAllLedgerGroupsPagedQueryHandler : IRequestHandler<GetAllLedgerGroupsPagedQuery, Result<FunctionResponse>>
        {
            private readonly ILedgerGroupService _ledgerService;

            public GetAllLedgerGroupsPagedQueryHandler(ILedgerGroupService ledgerService)
            {
                _ledgerService = ledgerService;
            }

            public async Task<Result<FunctionResponse>> Handle(GetAllLedgerGroupsPagedQuery request, CancellationToken cancellationToken)
            {
                try
                {
                    var result = await _ledgerService.GetLedgerGroupsPaged(request.currentPage, request.maxResultCount, request.sort, request.filters, request.path);

                    // The status check is an exact, case-sensitive match on "error"; any other
                    // value, including null, is treated as success.
                    if (result.status == "error")
                    {
                        // The service payload becomes the error message under code "400"; if that
                        // payload is null, ToString throws and the catch below returns the generic
                        // fetch failure instead.
                        return Result.Failure<FunctionResponse>(new Error("400", result.result.ToString()));
                    }

                    return Result.Success(result);
                }
                catch (Exception ex)
                {
                    // Service exceptions are not rethrown; they become a failure whose code is
                    // LedgerGroupFetchFailed and whose message ends with the exception text.
                    return Result.Failure<FunctionResponse>(new Error("LedgerGroupFetchFailed", $"Failed to fetch ledger groups. {ex.Message}"));
                }
            }
        }

        /// <summary>
        /// Same status mapping as the paged handler, for the unpaged list filtered only by path.
        /// </summary>
        public class GetAllLedgerGroupsQueryHandler : IRequestHandler<GetAllLedgerGroupsQuery, Result<FunctionResponse>>
        {
            private readonly ILedgerGroupService _ledgerService;

            public GetAllLedgerGroupsQueryHandler(ILedgerGroupService ledgerService)
            {
                _ledgerService = ledgerService;
            }

            public async Task<Result<FunctionResponse>> Handle(GetAllLedgerGroupsQuery request, CancellationToken cancellationToken)
            {
                try
                {
                    var result = await _ledgerService.GetLedgerGroups(request.path);

                    if (result.status == "error")
                    {
                        return Result.Failure<FunctionResponse>(new Error("400", result.result.ToString()));
                    }

                    return Result.Success(result);
                }
                catch (Exception ex)
                {
                    return Result.Failure<FunctionResponse>(new Error("LedgerGroupFetchFailed", $"Failed to fetch ledger groups. {ex.Message}"));
                }
            }
        }

        /// <summary>
        /// Same status mapping, for a single group looked up by acid; the failure code on
        /// exceptions is shared with the list handlers.
        /// </summary>
        public class GetLedgerGroupQueryHandler : IRequestHandler<GetLedgerGroupQuery, Result<FunctionResponse>>
        {
            private readonly ILedgerGroupService _ledgerService;

            public GetLedgerGroupQueryHandler(ILedgerGroupService ledgerService)
            {
                _ledgerService = ledgerService;
            }

            public async Task<Result<FunctionResponse>> Handle(GetLedgerGroupQuery request, CancellationToken cancellationToken)
            {
                try
                {
                    var result = await _ledgerService.GetLedgerGroupByAcid(request.acid);

                    if (result.status == "error")
                    {
                        return Result.Failure<FunctionResponse>(new Error("400", result.result.ToString()));
                    }

                    return Result.Success(result);
                }
                catch (Exception ex)
                {
                    return Result.Failure<FunctionResponse>(new Error("LedgerGroupFetchFailed", $"Failed to fetch ledger groups. {ex.Message}"));
                }
            }
        }

        /// <summary>
        /// Fetches the export data, then converts it to a spreadsheet before returning the same
        /// response object.
        /// </summary>
        public class GetAllLedgerListQueryHandler : IRequestHandler<GetAllLedgerListQuery, Result<FunctionResponse>>
        {
            private readonly ILedgerGroupService _ledgerService;

            public GetAllLedgerListQueryHandler(ILedgerGroupService ledgerService)
            {
                _ledgerService = ledgerService;
            }

            public async Task<Result<FunctionResponse>> Handle(GetAllLedgerListQuery request, CancellationToken cancellationToken)
            {
                try
                {
                    var result = await _ledgerService.GetAllLedgerList(request.filterObj);

                    if (result.status == "error")
                    {
                        return Result.Failure<FunctionResponse>(new Error("400", result.result.ToString()));
                    }

                    var ds = new DataSet();
                    // The payload must be a DataSet; any other type throws InvalidCastException,
                    // which the catch turns into LedgerListFetchFailed.
                    ds = (DataSet)result.result;
                    using var wb = new XLWorkbook();
                    // Only the first table is exported, into a worksheet named "header"; a DataSet
                    // with no tables throws here and ends in the same catch.
                    wb.Worksheets.Add(ds.Tables[0], "header");

                    MemoryStream ms = new MemoryStream();
                    wb.SaveAs(ms); ms.Position = 0;
                    // Base64 lets the binary workbook travel inside the JSON response at about
                    // four characters per three bytes, so a 30,000-byte workbook becomes a
                    // 40,000-character string.
                    string as64 = Convert.ToBase64String(ms.ToArray());

                    // The service's response is modified in place: its status stays as returned
                    // while its payload changes from the DataSet to the Base64 string.
                    result.result = as64;

                    return Result.Success(result);
                }
                catch (Exception ex)
                {
                    return Result.Failure<FunctionResponse>(new Error("LedgerListFetchFailed", $"Failed to fetch ledger list. {ex.Message}"));
                }
            }
        }

        /// <summary>
        /// Mirrors the export handler above but calls GetLedgerByFilter with the LedgerFilterDto
        /// request; the DataSet cast, first-table export and Base64 replacement behave identically.
        /// </summary>
        public class GetLedgerByFilterQueryHandler : IRequestHandler<GetLedgerByFilterQuery, Result<FunctionResponse>>
        {
            private readonly ILedgerGroupService _ledgerService;

            public GetLedgerByFilterQueryHandler(ILedgerGroupService ledgerService)
            {
                _ledgerService = ledgerService;
            }

            public async Task<Result<FunctionResponse>> Handle(GetLedgerByFilterQuery request, CancellationToken cancellationToken)
            {
                try
                {
                    var result = await _ledgerService.GetLedgerByFilter(request.filterObj);

                    if (result.status == "error")
                    {
                        return Result.Failure<FunctionResponse>(new Error("400", result.result.ToString()));
                    }

                    var ds = new DataSet();
                    // As above, a payload that is not a DataSet fails the cast and is reported as
                    // LedgerListFetchFailed.
                    ds = (DataSet)result.result;
                    using var wb = new XLWorkbook();
                    // Only the first table is exported, into a worksheet named "header"; a DataSet
                    // with no tables throws here and ends in the same catch.
                    wb.Worksheets.Add(ds.Tables[0], "header");

                    MemoryStream ms = new MemoryStream();
                    wb.SaveAs(ms); ms.Position = 0;
                    string as64 = Convert.ToBase64String(ms.ToArray());

                    // The response status is left unchanged; only the payload is swapped for the
                    // Base64 workbook.
                    result.result = as64;

                    return Result.Success(result);
                }
                catch (Exception ex)
                {
                    // This handler uses the same LedgerListFetchFailed code as the export handler,
                    // so the error code does not show which of the two routes failed.
                    return Result.Failure<FunctionResponse>(new Error("LedgerListFetchFailed", $"Failed to fetch ledger list. {ex.Message}"));
                }
            }
        }

    }

}
