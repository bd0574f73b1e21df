/*
 * Answers a RetrieveMultiple on a configured entity by running a pluggable extension and returning
 * its string result as the only record. The constructor parses XML configuration into the four
 * field names and a map from extension name to .NET type with optional parameters. At stage 40,
 * Execute pulls the FetchXML conditions, picks the extension from the name-field condition and its
 * input from the value-field condition, and creates the extension by reflection. It then replaces
 * the output collection with one synthetic entity. Errors are converted with
 * POExtension.ReportError and returned through that same entity.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.ServiceModel;
using System.Net;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
    public class POExtensionAction : IPlugin
    {
        #region Variables

        #region Protected
        /// <summary>
        /// Logical name of the entity whose queries are intercepted, read from the EntityName
        /// configuration element; it is also used for the synthetic result entity.
        /// </summary>
        protected string m_strEntityName;
        protected string m_strEntityIdFieldName;
        protected string m_strNameFieldName;
        protected string m_strValueFieldName;
        /// <summary>
        /// Extension name to resolved type. A value is null when Type.GetType could not resolve the
        /// configured type name; GetExtension reports that case when the name is requested.
        /// </summary>
        protected Dictionary<string, Type> m_dctExtensions = new Dictionary<string, Type>();
        /// <summary>
        /// Optional per-extension parameters, keyed by extension name; only extensions with a
        /// params element have an entry.
        /// </summary>
        protected Dictionary<string, Dictionary<string, string>> m_dctParams = new Dictionary<string, Dictionary<string, string>>();
        #endregion

        #endregion

        #region Constructors

        public POExtensionAction(string strUnsecureConfig = null, string strSecureConfig = null)
        {
            // Unsecure configuration takes precedence; secure configuration is parsed only when
            // the unsecure string is null or empty, and the two are never merged.
            if (!String.IsNullOrEmpty(strUnsecureConfig))
                ParseConfigString(strUnsecureConfig);
            else if (!String.IsNullOrEmpty(strSecureConfig))
                ParseConfigString(strSecureConfig);
        }

        #endregion

        #region Protected Methods

        #region Constants
        /// <summary>
        /// Constructor signature looked up in GetExtension: a single Dictionary&lt;string,
        /// string&gt; argument.
        /// </summary>
        protected static Type[] s_atypDictionary = {typeof(Dictionary<string, string>)};
        #endregion

        /// <summary>
        /// Method to parse the extension list
        /// </summary>
        /// <param name="strXML"></param>
        protected void ParseConfigString(string strXML)
        {
            if (strXML == null || strXML.Length == 0)
                return;
            // Every exception, including a malformed document or a duplicate extension name, is
            // swallowed here. Parsing stops at that point and keeps whatever was already stored.
            try
            {
                XmlDocument xmlDocument = new XmlDocument();

                xmlDocument.LoadXml(strXML);

                // The root element's name is not checked; only its direct children are examined,
                // and unrecognised element names are ignored.
                foreach (XmlNode xmlMainNode in xmlDocument.DocumentElement.ChildNodes)
                {
                    switch (xmlMainNode.Name)
                    {
                        case "EntityName":
                            m_strEntityName = xmlMainNode.InnerText.Trim();
                            break;
                        case "EntityIdFieldName":
                            m_strEntityIdFieldName = xmlMainNode.InnerText.Trim();
                            break;
                        case "NameFieldName":
                            m_strNameFieldName = xmlMainNode.InnerText.Trim();
                            break;
                        case "ValueFieldName":
                            m_strValueFieldName = xmlMainNode.InnerText.Trim();
                            break;
                        case "extensions":
                            foreach (XmlNode xmlExtension in xmlMainNode.ChildNodes)
                            {
                                if (xmlExtension.Name == "extension")
                                {
                                    string strName = null;
                                    string strType = null;
                                    Dictionary<string, string> dctParams = null;

                                    // If name, type or params appears more than once, the last
                                    // occurrence wins.
                                    foreach (XmlNode x in xmlExtension)
                                    {
                                        if (x.Name == "name")
                                            strName = x.InnerText.Trim();
                                        else
                                        if (x.Name == "type")
                                            strType = x.InnerText.Trim();
                                        else if (x.Name == "params")
                                            dctParams = GetParams(x);
                                    }

                                    // An extension missing either name or type is skipped
                                    // silently; params without both are discarded.
                                    if (strName != null && strType != null)
                                    {
                                        m_dctExtensions.Add(strName, Type.GetType(strType));
                                        if (dctParams != null)
                                            m_dctParams.Add(strName, dctParams);
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Builds a dictionary from the param children of a params node. Each param needs a Name
        /// attribute, otherwise a NullReferenceException is thrown. A repeated Name makes Add
        /// throw. Both exceptions reach the catch in ParseConfigString.
        /// </summary>
        protected static Dictionary<string, string> GetParams(XmlNode nodeParams)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            foreach (XmlNode xmlParam in nodeParams)
                if (xmlParam.Name == "param")
                {
                    string strName = xmlParam.Attributes["Name"].Value;
                    string strValue = xmlParam.InnerText.Trim();

                    dict.Add(strName, strValue);
                }

            return dict;
        }
        /// <summary>
        /// Gives the extension a copy of its own params plus five standard keys. For example,
        /// params {Url: "x"} for extension "Lookup" yields Url, EntityName, EntityIdFieldName,
        /// NameFieldName, ValueFieldName and ExtensionName = "Lookup". A param already named like a
        /// standard key makes Add throw.
        /// </summary>
        protected Dictionary<string, string> ConfigParams(string strExtensionName)
        {
            Dictionary<string, string> dct = null;


            if (m_dctParams.ContainsKey(strExtensionName))
                dct = new Dictionary<string, string>(m_dctParams[strExtensionName]);
            else
                dct = new Dictionary<string, string>();
            dct.Add("EntityName", m_strEntityName);
            dct.Add("EntityIdFieldName", m_strEntityIdFieldName);
            dct.Add("NameFieldName", m_strNameFieldName);
            dct.Add("ValueFieldName", m_strValueFieldName);
            dct.Add("ExtensionName", strExtensionName);

            return dct;
        }
        /// <summary>
        /// Returns null for an unknown name, which makes Execute leave the query result unchanged.
        /// A known name whose type failed to resolve throws instead. A new instance is created on
        /// every call.
        /// </summary>
        protected POExtension GetExtension(string strName)
        {
            Type t = null;

            lock (m_dctExtensions)
            {
                if (!m_dctExtensions.ContainsKey(strName))
                    return null;
                t = m_dctExtensions[strName];
                if (t == null)
                    throw new POExtensionException("Configuration error. POExtension with given name: " + strName + " has not been found.");
            }

            // Types with a Dictionary<string, string> constructor receive ConfigParams; all others
            // need a parameterless constructor.
            if (t.GetConstructor(s_atypDictionary) != null)
                return (POExtension)Activator.CreateInstance(t, ConfigParams(strName));
            else
                return (POExtension)Activator.CreateInstance(t);

        }
        #endregion

        public void Execute(IServiceProvider pvdr)
        {
            IPluginExecutionContext xrmContextService = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));

            // Extensions receive a service acting as the calling user, not the system.
            IOrganizationService service = serviceFactory.CreateOrganizationService(xrmContextService.UserId);
            string strExtensionName = null;

            try
            {
                // Sets the process-wide security protocol to TLS 1.2 before any extension makes
                // outgoing connections.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // All four field names must be configured; otherwise the exception is routed to
                // the catch below and reported as an error result.
                if (m_strEntityName == null || m_strEntityIdFieldName == null || m_strNameFieldName == null || m_strValueFieldName == null)
                    throw new POExtensionException("Configuration error");
                // Proceed only if this is a retrieve multiple message
                switch(xrmContextService.Stage)
                {
                    // Only stage 40 is handled; any other stage leaves the request untouched.
                    case 40:
                        if (!xrmContextService.MessageName.Equals("RetrieveMultiple", StringComparison.InvariantCultureIgnoreCase))
                            return;

                        if (xrmContextService.InputParameters == null || !xrmContextService.InputParameters.Contains("Query"))
                            return;

                        DataCollection<ConditionExpression> conditionCollection = DeserializeRetrieveRequest(xrmContextService);

                        if (conditionCollection == null)
                            return;

                        POExtension extension = null;
                        string strValue = null;


                        // For each field, the last matching condition wins. The name condition
                        // must use Equal; the value condition accepts any operator. Both require
                        // exactly one string value.
                        foreach (ConditionExpression condition in conditionCollection)
                        {
                            if (condition.AttributeName.Equals(m_strNameFieldName, StringComparison.InvariantCultureIgnoreCase) &&
                                condition.Operator.Equals(ConditionOperator.Equal) &&
                                condition.Values.Count == 1 &&
                                condition.Values[0] is string)
                            {
                                strExtensionName = condition.Values[0] as string;

                                extension = GetExtension(strExtensionName);
                            }
                            else if (condition.AttributeName.Equals(m_strValueFieldName, StringComparison.InvariantCultureIgnoreCase) &&
                                condition.Values.Count == 1 &&
                                condition.Values[0] is string)
                            {
                                strValue = condition.Values[0] as string;
                            }
                        }

                        // No usable name condition, or a name not present in the configuration,
                        // leaves the platform's own result in place.
                        if (extension == null)
                            return;

                        string strResult = extension.Execute(strValue, pvdr, service);

                        SerializeEntityCollection(xrmContextService, strExtensionName, strResult);                    
                        break;

                }                             
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> x)
            {
                // Appends the fault detail message so the reported error carries both texts.
                string strError = x.Message;

                if (x.Detail != null)
                    if (!String.IsNullOrWhiteSpace(x.Detail.Message))
                        strError = strError + " " + x.Detail.Message;

                // strExtensionName is still null if the failure happened before the name condition
                // was read, so the synthetic entity then has a null name.
                SerializeEntityCollection(xrmContextService, strExtensionName, POExtension.ReportError(strError));
            }
            catch (Exception ex)
            {
                SerializeEntityCollection(xrmContextService, strExtensionName, POExtension.ReportError(ex.Message));
            }
        }

        #region Serialization Methods

        #region Deserialization

        /// <summary>
        /// Reads the FetchXML text of a FetchExpression Query input; any other kind of query is
        /// taken as its string form. The cheap substring checks skip parsing when the value field
        /// name or the word "attribute" is absent from the text.
        /// </summary>
        private DataCollection<ConditionExpression> DeserializeRetrieveRequest(IExecutionContext serviceContext)
        {
            DataCollection<ConditionExpression> conditionExpressionCollection = null;
            if (serviceContext.InputParameters.Contains("Query"))
            {
                object query = serviceContext.InputParameters["Query"];
                // Non-FetchExpression queries become their Convert.ToString text. If that text is
                // not XML, LoadXml throws and Execute's catch reports the exception message.
                FetchExpression queryExpression = new FetchExpression(query is FetchExpression fetch ? fetch.Query : Convert.ToString(query));
                if (queryExpression != null)
                {
                    // Ordinal, case-sensitive substring test over the whole query text.
                    if (queryExpression.Query.Contains(m_strValueFieldName))

                        
                    {
                        if (queryExpression.Query.Contains("attribute"))
                        {
                            XmlDocument xmldoc = new XmlDocument();
                            xmldoc.LoadXml(queryExpression.Query);
                            // Collects filter elements at any depth. Because of the break below,
                            // only the first one in document order is used.
                            XmlNodeList nodelist = xmldoc.DocumentElement.GetElementsByTagName("filter");
                            foreach (XmlNode childNode in nodelist)
                            {
                                if (childNode.Name.Contains("filter") && nodelist.Count >= 1)
                                {
                                    FilterExpression filterExpression = new FilterExpression();
                                    if (childNode.InnerXml.Contains("condition"))
                                    {
                                        if (childNode.ChildNodes.Count >= 1)
                                        {
                                            for (int nodeCount = 0; nodeCount < childNode.ChildNodes.Count; nodeCount++)
                                            {
                                                // Every child of that filter is treated as a
                                                // condition with attribute and value attributes, and
                                                // the operator is always set to Equal. For example,
                                                // <condition attribute="name" operator="like"
                                                // value="X"/> becomes ("name", Equal, "X"). A child
                                                // lacking either attribute throws a
                                                // NullReferenceException.
                                                filterExpression.AddCondition(new ConditionExpression(childNode.ChildNodes[nodeCount].Attributes["attribute"].Value, ConditionOperator.Equal, childNode.ChildNodes[nodeCount].Attributes["value"].Value));
                                                filterExpression.Conditions[nodeCount].ExtensionData = queryExpression.ExtensionData;
                                                filterExpression.Conditions[nodeCount].EntityName = m_strEntityName;
                                            }
                                            filterExpression.ExtensionData = queryExpression.ExtensionData;
                                        }
                                    }
                                    // A first filter without condition text yields an empty
                                    // collection, so Execute finds no extension and returns.
                                    conditionExpressionCollection = filterExpression.Conditions;
                                    break;
                                }
                            }
                        }
                    }
                }

            }
            return conditionExpressionCollection;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Replaces the whole result with one entity, but only when the output already has
        /// BusinessEntityCollection; otherwise nothing is written, including error results.
        /// </summary>
        private void SerializeEntityCollection(IPluginExecutionContext serviceContext, string strName, string strValue)
        {
            EntityCollection ecol = null;

            // Serializing the result back
            if (serviceContext.OutputParameters.Contains("BusinessEntityCollection"))
            {
                ecol = new EntityCollection();
            
                Entity ent = new Entity(m_strEntityName);
                ent.Id = Guid.Empty;
                // Both the entity Id and its id field are Guid.Empty, so callers can only tell the
                // synthetic record apart by its name and value fields.
                ent[m_strEntityIdFieldName] = ent.Id;
                ent[m_strNameFieldName] = strName;
                ent[m_strValueFieldName] = strValue;

                ecol.Entities.Add(ent);

                serviceContext.OutputParameters["BusinessEntityCollection"] = ecol;
            }

        }
        #endregion
        #endregion
    }
}
