/*
 * Registers the Common-tagged HTTP endpoints of the customer API and turns each request into a
 * MediatR query. mapEndPoints sends each route to one of two helpers. MapEndpoint is for queries
 * built with no input, and MapEndpointWithParameter is for routes whose handler first binds a
 * query-string value or a request body. Every handler sends its query through ISender. On success
 * it answers 200 OK with the result's Value, and otherwise it returns what HandleError gives for
 * the failed result. The nested records are the query messages those handlers send.
 */
using Asp.Versioning;
using Asp.Versioning.Builder;
using Asp.Versioning.Conventions;
using CustomerLibrary.Common.Abstracts;
using CustomerLibrary.Common.Models;
using CustomerLibrary.Domain.Entity;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using System;
using System.Threading.Tasks;

namespace CustomerLibrary.Features.CommonEndpoints.Fetch
{
    public class QueryCommonEndpoints : EndPointModuleBase
    {
        /// <summary>
        /// Hands the base a route template with an apiVersion route constraint, the name Customer,
        /// and versions 1.0 and 2.0. Every endpoint mapped in this class is bound only to version 1
        /// through MapToApiVersion(1).
        /// </summary>
        public QueryCommonEndpoints() : base(
            "api/v{apiVersion:apiVersion}",
            "Customer",
            new ApiVersion(1, 0),
            new ApiVersion(2, 0))
        { }
        protected override void mapEndPoints(IEndpointRouteBuilder group, ApiVersionSet apiVersionSet)
        {
            // DivisionListQuery goes through the parameter helper rather than MapEndpoint because
            // its handler reads showAllDivision from the query string.
            MapEndpointWithParameter<DivisionListQuery>("getDivisionList", group, apiVersionSet, "Common");
            MapEndpoint<CategorywiseConfigurationQuery>("getCategoryWiseConfiguration", group, apiVersionSet, "Common");
            MapEndpoint<MemberSchemeListQuery>("getMemberSchemeList", group, apiVersionSet, "Common");
            MapEndpoint<AreaDetailQuery>("getAreaDetail", group, apiVersionSet, "Common");
            MapEndpoint<DistrictQuery>("getDistrict", group, apiVersionSet, "Common");
            MapEndpoint<ContractPriceListQuery>("getContractPriceList", group, apiVersionSet, "Common");

            MapEndpointWithParameter<SalesmanListQuery>("getSalesmanList", group, apiVersionSet, "Common");
            MapEndpointWithParameter<DuplicateVatNoQuery>("checkDuplicatevatno", group, apiVersionSet, "Common");
            MapEndpointWithParameter<PartyCategoryQuery>("getPartyCategory", group, apiVersionSet, "Common");
            // savePartyCategory is the only POST route in this module and shares the Common tag
            // and version 1 with the reads.
            MapEndpointWithParameter<SavePartyCategoryQuery>("savePartyCategory", group, apiVersionSet, "Common");
        }

        /// <summary>
        /// TQuery acts only as a constraint here. The switch chooses the handler by route name, and
        /// each case builds its own concrete query. The route passed in must therefore match one of
        /// the cases below, and a route name with no matching case registers nothing.
        /// </summary>
        private void MapEndpointWithParameter<TQuery>(string route, IEndpointRouteBuilder group, ApiVersionSet apiVersionSet, string tag)
                where TQuery : IRequest<Result<FunctionResponse>>
        {
            switch (route)
            {
                case "getDivisionList":
                    group.MapGet("api/v{apiVersion:apiVersion}/" + route,
                        MapDivisionList<TQuery>)
                        .WithApiVersionSet(apiVersionSet)
                        .WithTags(tag)
                        .MapToApiVersion(1);
                    break;

                case "getPartyCategory":
                    group.MapGet("api/v{apiVersion:apiVersion}/" + route,
                        async (ISender sender, [FromQuery] string pType) =>
                        {
                            try
                            {
                                var query = new PartyCategoryQuery(pType);
                                var result = await sender.Send(query);
                                // The response is decided by the Result's IsSuccess flag, not by
                                // exceptions. Success gives 200 with Value, and anything else goes
                                // to HandleError.
                                return result.IsSuccess
                                    ? Results.Ok((result.Value))
                                    : HandleError(result);
                                
                             


                            }
                            catch (Exception ex)
                            {

                                throw ex;
                            }
                        })
                        .WithApiVersionSet(apiVersionSet)
                        .WithTags(tag)
                        .MapToApiVersion(1);
                    break;

                case "savePartyCategory":
                    // PartyCategory is a complex type on a POST, so minimal APIs bind it from the
                    // JSON request body.
                    group.MapPost("api/v{apiVersion:apiVersion}/" + route,
                        async (ISender sender, PartyCategory category) =>
                        {
                            try
                            {
                                var query = new SavePartyCategoryQuery(category);
                                var result = await sender.Send(query);
                                return result.IsSuccess
                                    ? Results.Ok((result.Value))
                                    : HandleError(result);




                            }
                            catch (Exception ex)
                            {

                                throw ex;
                            }
                        })
                        .WithApiVersionSet(apiVersionSet)
                        .WithTags(tag)
                        .MapToApiVersion(1);
                    break; 




                    

                case "checkDuplicatevatno":
                    group.MapGet("api/v{apiVersion:apiVersion}/" + route,
                        async (ISender sender, string vatno) =>
                        {
                            // There is no try block around this send, so any exception from the
                            // handler propagates to the request pipeline.
                            var result = await sender.Send(new DuplicateVatNoQuery(vatno));
                            return result.IsSuccess
                                ? Results.Ok(result.Value)
                                : HandleError(result);
                        })
                        .WithApiVersionSet(apiVersionSet)
                        .WithTags(tag)
                        .MapToApiVersion(1);
                    break;

                case "getSalesmanList":
                    group.MapGet("api/v{apiVersion:apiVersion}/" + route,
                        async (ISender sender, string division) =>
                        {
                            try
                            {
                                var query = new SalesmanListQuery(division);
                                var result = await sender.Send(query);
                                return result.IsSuccess
                                    ? Results.Ok((result.Value))
                                    : HandleError(result);



                            }
                            catch (Exception ex)
                            {

                                throw ex;
                            }
                        })
                        .WithApiVersionSet(apiVersionSet)
                        .WithTags(tag)
                        .MapToApiVersion(1);
                    break;

                    



            }


        }

        /// <summary>
        /// The new() constraint lets the handler create the query per request with no input. It
        /// fits only the parameterless records, so routes that carry data go through
        /// MapEndpointWithParameter instead.
        /// </summary>
        private void MapEndpoint<TQuery>(string route, IEndpointRouteBuilder group, ApiVersionSet apiVersionSet, string tag)
            where TQuery : IRequest<Result<FunctionResponse>>, new()
        {
            group.MapGet("api/v{apiVersion:apiVersion}/" + route,
                async (ISender sender) =>
                {
                    // A fresh query is built on each request, so nothing is shared between calls.
                    var query = new TQuery();
                    var result = await sender.Send(query);
                    return result.IsSuccess
                        ? Results.Ok(result.Value)
                        : HandleError(result);
                })
                .WithApiVersionSet(apiVersionSet)
                .WithTags(tag)
                .MapToApiVersion(1);
        }

        /// <summary>
        /// Registered as a method group. showAllDivision is an optional nullable int taken from the
        /// query string. With no parameter the value is null, which becomes 0, while
        /// showAllDivision=1 sends DivisionListQuery(1). A non-numeric value fails binding before
        /// this method runs.
        /// </summary>
        private async Task<IResult> MapDivisionList<TQuery>(ISender sender, [FromQuery] int? showAllDivision) where TQuery : IRequest<Result<FunctionResponse>>
        {


            var query = new DivisionListQuery( showAllDivision ?? 0);
            var result = await sender.Send(query);
            return result.IsSuccess


            ? Results.Ok(result.Value)
            : HandleError(result);
        }




        /// <summary>
        /// The default of 0 matches the fallback in MapDivisionList. Records compare by value, so
        /// an absent flag and an explicit 0 produce equal queries.
        /// </summary>
        public record DivisionListQuery(int showAllDivision = 0) : IRequest<Result<FunctionResponse>>
       ;

        /// <summary>
        /// These parameterless records satisfy MapEndpoint's new() constraint. They carry no data,
        /// so their handlers receive nothing from the request.
        /// </summary>
        public record CategorywiseConfigurationQuery() : IRequest<Result<FunctionResponse>>;
        public record MemberSchemeListQuery() : IRequest<Result<FunctionResponse>>;
        public record AreaDetailQuery() : IRequest<Result<FunctionResponse>>;
        public record DistrictQuery() : IRequest<Result<FunctionResponse>>;
        public record ContractPriceListQuery() : IRequest<Result<FunctionResponse>>;


        public record SalesmanListQuery( string division) : IRequest<Result<FunctionResponse>>
        ;

        public record DuplicateVatNoQuery( string vatno) : IRequest<Result<FunctionResponse>>
        ;
        public record PartyCategoryQuery(string pType) : IRequest<Result<FunctionResponse>>
        ;
        /// <summary>
        /// Named as a query, but it carries the PartyCategory to be saved, taken from the POST
        /// body.
        /// </summary>
        public record SavePartyCategoryQuery(PartyCategory category) : IRequest<Result<FunctionResponse>>
        ;


    }
}
