// Stands in for CRM's ExecuteMultiple message, which the open edition of FakeXrmEasy does not
// answer: runs each request through the in-memory organization service, as CRM does.
using System;
using System.ServiceModel;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace PowerChat.Stubs.Crm
{
    public class ExecuteMultipleExecutor : IFakeMessageExecutor
    {
        public const int MaxBatchSize = 1000;

        public bool CanExecute(OrganizationRequest request) => request is ExecuteMultipleRequest;

        public Type GetResponsibleRequestType() => typeof(ExecuteMultipleRequest);

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var multiple = (ExecuteMultipleRequest)request;
            if (multiple.Requests.Count > MaxBatchSize)
            {
                var fault = new OrganizationServiceFault { Message = $"The number of requests exceeds the maximum batch size of {MaxBatchSize}." };
                fault.ErrorDetails["MaxBatchSize"] = MaxBatchSize;
                throw new FaultException<OrganizationServiceFault>(fault, fault.Message);
            }

            var service = ctx.GetOrganizationService();
            var responses = new ExecuteMultipleResponseItemCollection();
            bool faulted = false;
            for (int index = 0; index < multiple.Requests.Count; index++)
            {
                OrganizationServiceFault fault = null;
                OrganizationResponse response = null;
                try
                {
                    // A nested ExecuteMultiple is run here like any other request, whereas CRM
                    // refuses it with a fault.
                    response = service.Execute(multiple.Requests[index]);
                }
                catch (FaultException<OrganizationServiceFault> e)
                {
                    fault = e.Detail;
                }
                catch (Exception e)
                {
                    fault = new OrganizationServiceFault { Message = e.Message };
                }

                if (fault != null)
                {
                    faulted = true;
                    responses.Add(new ExecuteMultipleResponseItem { RequestIndex = index, Fault = fault });
                    if (!multiple.Settings.ContinueOnError) { break; }
                }
                else if (multiple.Settings.ReturnResponses)
                {
                    responses.Add(new ExecuteMultipleResponseItem { RequestIndex = index, Response = response });
                }
            }

            var result = new ExecuteMultipleResponse();
            result.Results["Responses"] = responses;
            result.Results["IsFaulted"] = faulted;
            return result;
        }
    }
}
