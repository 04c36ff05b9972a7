/*
 * Maps C# property paths on the document type T to the field names the search engine uses, and
 * also gives the helper values that queries need. A field written as "nested_A.B" is walked one
 * segment at a time through the property types, with collections replaced by their element type.
 * Each segment is named either by ToLowerFirstChar or by the first named argument of its first
 * Nest attribute. GetFieldName, GetNestedPath and GetEscapeTermFullTextField all repeat this same
 * walk. GetFieldType, GetSlop and IsKeyField answer questions about type and key, and the two
 * serializers turn built requests into JSON text through the client's own serializer.
 */
using Elasticsearch.Net;
using Nest;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using TORDAREL.Core.ElasticSearch.Common;
using TORDAREL.Core.ElasticSearch.Interfaces;

namespace TORDAREL.Core.ElasticSearch.Services
{
    public abstract partial class ElasticSearchServices<T> : Disposable, IElasticSearchServices<T> where T : class
    {
        #region CommonFunction
        private object? ConvertToKey(string value)
        {
            // Changes the string to type object, so the result is the same string value held as an
            // object.
            return Convert.ChangeType(value, typeof(object));
        }

        /// <summary>
        /// Looks for up to three companion properties named field+"Fulltext", field+"EscapeTerm"
        /// and field+"EscapeTermFulltext", and returns their engine names in that order in the
        /// tuple. Missing companions come back as null entries. The whole result is null when none
        /// exists or when a nested path does not resolve.
        /// </summary>
        protected Tuple<string, string, string>? GetEscapeTermFullTextField(string field)
        {
            string ft = field + "Fulltext";
            string et = field + "EscapeTerm";
            string etft = field + "EscapeTermFulltext";
            string? fieldFt = null;
            string? fieldEt = null;
            string? fieldEtFt = null;
            // Nested case: the engine names of the companions are built from the base field's
            // mapped path, not from the companions' own attributes.
            if (IsNestedField(field))
            {
                field = field.Replace("nested_", "");
                var path = field.Split('.');
                var lstPath = new List<string>();
                var lstFieldName = new List<string>();
                var j = 0;
                var type = typeof(T);
                var parentType = typeof(T);
                // The loop keeps lstPath (the raw segments as given) and lstFieldName (the engine
                // names) in step, one entry per segment.
                while (j < path.Length)
                {
                    var fName = path[j].ToLowerFirstChar();
                    var prop = GetProp(type, path[j]);
                    if (prop == null)
                    {
                        // Any segment that does not resolve makes the whole lookup fail, instead
                        // of returning a partial path.
                        return null;
                    }
                    lstPath.Add(path[j]);
                    //nếu có thuột tính attribute
                    if (prop.CustomAttributes.Any())
                    {
                        // Only the first attribute whose type name starts with "Nest" is used, and
                        // its first named argument is taken as the engine field name. As in
                        // GetFieldName, a first argument of Fielddata is skipped.
                        var propFt = prop.CustomAttributes.FirstOrDefault(x => !string.IsNullOrEmpty(x.AttributeType.FullName) && x.AttributeType.FullName.StartsWith("Nest"));
                        if (propFt == null || propFt.NamedArguments == null || propFt.NamedArguments.Count == 0 ||
                            propFt.NamedArguments.FirstOrDefault().MemberName == "Fielddata")
                        {
                            lstFieldName.Add(fName);
                        }
                        else
                        {
                            var fieldCustom = propFt.NamedArguments.First().TypedValue.Value;
                            lstFieldName.Add(fieldCustom != null ? fieldCustom.ToString() : fName);
                        }
                    }
                    else
                    {
                        lstFieldName.Add(fName);
                    }
                    // parentType is captured before type moves on, so it ends as the type that
                    // declares the last segment, which is where the companions must live.
                    if (j == path.Length - 1)
                    {
                        parentType = type;
                    }
                    //kiểm tra xem thuộc tính hiện tại có phải là ICollection không
                    if (prop.PropertyType.GetInterface("ICollection") != null)
                    {
                        type = prop.PropertyType.GenericTypeArguments[0];
                    }
                    else
                    {
                        type = prop.PropertyType;
                    }
                    j++;
                }
                if (lstFieldName.Any())
                {
                    // This lookup uses the raw last segment and the default GetProperty binding,
                    // so it matches case exactly, unlike the case-insensitive walk above. Example:
                    // "nested_Items.Name" with Item declaring NameFulltext and no attributes gives
                    // "items.nameFulltext".
                    if (parentType.GetProperty(lstPath.Last() + "Fulltext") != null)
                    {
                        var lstNameFulltext = lstFieldName.ToList();
                        // Only the last engine segment gets the suffix, and the parent segments
                        // are kept as they are.
                        lstNameFulltext[lstNameFulltext.Count - 1] += "Fulltext";
                        fieldFt = String.Join('.', lstNameFulltext);
                    }

                    if (parentType.GetProperty(lstPath.Last() + "EscapeTerm") != null)
                    {
                        var lstNameFulltext = lstFieldName.ToList();
                        lstNameFulltext[lstNameFulltext.Count - 1] += "EscapeTerm";
                        fieldEt = String.Join('.', lstNameFulltext);
                    }

                    if (parentType.GetProperty(lstPath.Last() + "EscapeTermFulltext") != null)
                    {
                        var lstNameFulltext = lstFieldName.ToList();
                        lstNameFulltext[lstNameFulltext.Count - 1] += "EscapeTermFulltext";
                        fieldEtFt = String.Join('.', lstNameFulltext);
                    }
                    if (string.IsNullOrEmpty(fieldFt) && string.IsNullOrEmpty(fieldEt) && string.IsNullOrEmpty(fieldEtFt))
                        return null;

                    return new(fieldFt, fieldEt, fieldEtFt);
                }
                return null;
            }


            //trường hợp không phải nested
            fieldFt = typeof(T).GetProperty(ft) != null ? GetFieldName(ft) : null;
            fieldEt = typeof(T).GetProperty(et) != null ? GetFieldName(et) : null;
            fieldEtFt = typeof(T).GetProperty(etft) != null ? GetFieldName(etft) : null;

            if (string.IsNullOrEmpty(fieldFt) && string.IsNullOrEmpty(fieldEt) && string.IsNullOrEmpty(fieldEtFt))
                return null;

            return new(fieldFt, fieldEt, fieldEtFt);
        }

        /// <summary>
        /// Returns the CLR type at the end of the path. For a nested path whose last segment is a
        /// collection, this is the element type, not the collection type. It returns null for an
        /// empty field or for any segment that does not resolve.
        /// </summary>
        private Type? GetFieldType(string field)
        {
            if (string.IsNullOrEmpty(field))
                return null;
            if (IsNestedField(field))
            {
                field = field.Replace("nested_", "");
                var path = field.Split('.');
                var j = 0;
                var type = typeof(T);
                while (j < path.Length)
                {
                    var prop = GetPropType(type, path[j]);
                    if (prop == null)
                    {
                        return null;
                    }
                    //kiểm tra xem thuộc tính hiện tại có phải là ICollection không
                    if (prop.GetInterface("ICollection") != null)
                    {
                        type = prop.GenericTypeArguments[0];
                    }
                    else
                    {
                        type = prop;
                    }
                    j++;
                }
                return type;
            }
            // The non-nested lookup here ignores case, while GetFieldName's non-nested lookup
            // needs the name to match exactly.
            return GetPropType(typeof(T), field);

        }

        /// <summary>
        /// Public instance properties only, matched without regard to case. The result is null when
        /// there is no such property.
        /// </summary>
        private Type? GetPropType(Type type, string childPropertyName)
        {
            return type.GetProperty(childPropertyName, BindingFlags.IgnoreCase
                                                       | BindingFlags.Public
                                                       | BindingFlags.Instance)?.PropertyType;
        }

        private PropertyInfo? GetProp(Type? type, string childPropertyName)
        {
            return type.GetProperty(childPropertyName, BindingFlags.IgnoreCase
                                                       | BindingFlags.Public
                                                       | BindingFlags.Instance);
        }

        /// <summary>
        /// Turns a property name or a "nested_" path into the name stored in the engine. It returns
        /// null when the field is empty or any segment is missing.
        /// </summary>
        private string? GetFieldName(string field)
        {
            if (string.IsNullOrEmpty(field))
                return null;
            if (IsNestedField(field))
            {
                field = field.Replace("nested_", "");

                var path = field.Split('.');
                var lstPath = new List<string>();

                var j = 0;
                var type = typeof(T);
                while (j < path.Length)
                {
                    var fName = path[j].ToLowerFirstChar();
                    var prop = GetProp(type, path[j]);
                    if (prop == null)
                    {
                        return null;
                    }

                    //nếu có thuột tính attribute
                    if (prop.CustomAttributes.Any())
                    {
                        var propFt = prop.CustomAttributes.FirstOrDefault(x => !string.IsNullOrEmpty(x.AttributeType.FullName) && x.AttributeType.FullName.StartsWith("Nest"));
                        // A first named argument of Fielddata is not a name, so the default
                        // ToLowerFirstChar form is used instead.
                        if (propFt == null || propFt.NamedArguments == null ||
                            propFt.NamedArguments.Count == 0 ||
                            propFt.NamedArguments.FirstOrDefault().MemberName == "Fielddata")
                        {
                            lstPath.Add(fName);
                        }
                        else
                        {
                            var fieldCustom = propFt.NamedArguments.First().TypedValue.Value;
                            lstPath.Add(fieldCustom != null ? fieldCustom.ToString() : fName);
                        }
                    }
                    else
                    {
                        lstPath.Add(fName);
                    }


                    //kiểm tra xem thuộc tính hiện tại có phải là ICollection không
                    if (prop.PropertyType.GetInterface("ICollection") != null)
                    {
                        type = prop.PropertyType.GenericTypeArguments[0];
                    }
                    else
                    {
                        type = prop.PropertyType;
                    }

                    j++;
                }
                // Segments are joined with '.', for example "nested_Items.Name" with no attributes
                // becomes "items.name".
                return string.Join('.', lstPath);
            }

            var fieldCommon = ESUtils.ToLowerFirstChar(field);

            // Unlike the nested walk, this compares names with exact case, so "createdDate" does
            // not match a property CreatedDate and returns null.
            var propCommon = typeof(T).GetProperties().FirstOrDefault(x => x.Name == field);
            if (propCommon == null)
                return null;
            if (propCommon.CustomAttributes.Any())
            {
                var propFt = propCommon.CustomAttributes.FirstOrDefault(x => !string.IsNullOrEmpty(x.AttributeType.FullName) && x.AttributeType.FullName.StartsWith("Nest"));
                if (propFt == null || propFt.NamedArguments == null ||
                    propFt.NamedArguments.Count == 0 ||
                    propFt.NamedArguments.FirstOrDefault().MemberName == "Fielddata")
                {
                    return fieldCommon;
                }
                // Example: if the first named argument on the property is Name with the value
                // "code_raw", the result is "code_raw". If that argument's value is null, the
                // result falls back to the ToLowerFirstChar form.
                var fieldCustom = propFt.NamedArguments.First().TypedValue.Value;
                return fieldCustom != null ? fieldCustom.ToString() : fieldCommon;
            }

            return fieldCommon;
        }

        /// <summary>
        /// Returns 0 for int, long, double, float and decimal fields or for an Equal operator, and
        /// otherwise returns the class's Slop value. A null type falls through to Slop unless the
        /// operator is Equal.
        /// </summary>
        private int GetSlop(Type? type, OperatorType operatorType = OperatorType.None)
        {
            if (type == typeof(int) ||
                type == typeof(long) ||
                type == typeof(double) ||
                type == typeof(float) ||
                type == typeof(decimal) ||
                operatorType == OperatorType.Equal)
            {
                return 0;
            }
            return Slop;
        }

        private bool IsNestedField(string field)
        {
            // The check is case-sensitive and needs the marker at the very start of the field.
            return field.StartsWith("nested_");
        }

        /// <summary>
        /// Gives the path of the nested object that holds the field, for example
        /// "nested_Items.Name" gives "items". It does not require the "nested_" prefix. A single
        /// segment such as "nested_Items" gives an empty string, because removing the last entry
        /// leaves an empty list.
        /// </summary>
        protected string? GetNestedPath(string fieldNested)
        {
            if (string.IsNullOrEmpty(fieldNested))
                return null;
            fieldNested = fieldNested.Replace("nested_", "");

            var path = fieldNested.Split('.');
            var lstPath = new List<string>();

            var j = 0;
            var type = typeof(T);
            while (j < path.Length)
            {
                var fName = path[j].ToLowerFirstChar();
                var prop = GetProp(type, path[j]);
                if (prop == null)
                {
                    return null;
                }

                //nếu có thuột tính attribute
                if (prop.CustomAttributes.Any())
                {
                    var propFt = prop.CustomAttributes.FirstOrDefault(x => !string.IsNullOrEmpty(x.AttributeType.FullName) && x.AttributeType.FullName.StartsWith("Nest"));
                    // Unlike GetFieldName, this walk does not check for a Fielddata first
                    // argument. Such an argument's value is used as the segment name, or
                    // ToLowerFirstChar when that value is null.
                    if (propFt == null || propFt.NamedArguments == null || propFt.NamedArguments.Count == 0)
                    {
                        lstPath.Add(fName);
                    }
                    else
                    {
                        var fieldCustom = propFt.NamedArguments.First().TypedValue.Value;
                        lstPath.Add(fieldCustom != null ? fieldCustom.ToString() : fName);
                    }
                }
                else
                {
                    lstPath.Add(fName);
                }


                //kiểm tra xem thuộc tính hiện tại có phải là ICollection không
                if (prop.PropertyType.GetInterface("ICollection") != null)
                {
                    type = prop.PropertyType.GenericTypeArguments[0];
                }
                else
                {
                    type = prop.PropertyType;
                }
                j++;
            }
            if (lstPath.Any())
            {
                //xóa bỏ phần tử cuối cùng trong path của nested
                lstPath.RemoveAt(lstPath.Count - 1);
                return string.Join('.', lstPath);
            }
            return null;
        }

        /// <summary>
        /// A field counts as a key when its name is "id" in any letter case, or when T has a public
        /// property of that name (found without regard to case) carrying the DataAnnotations
        /// KeyAttribute.
        /// </summary>
        protected bool IsKeyField(string field)
        {
            if(field.ToLower() == "id")
            {
                return true;
            }

            var type = typeof(T);
            var prop = GetProp(type, field);

            if (prop == null)
                return false;
            // Inherited attributes are not searched, because inherit is false. The check then
            // needs exactly one KeyAttribute.
            object[]? atts = prop.GetCustomAttributes(typeof(KeyAttribute), false);
            if (atts != null && atts.Length == 1)
            {
                return true;
            }
            return false;
        }



        #endregion

        #region SearchFuntion
        /// <summary>
        /// Produces the JSON body through the client's configured RequestResponseSerializer, so the
        /// field names and settings match what the client itself sends.
        /// </summary>
        protected string GetSerializeRequest(SearchRequest searchRequest)
        {
            return _elasticClient.RequestResponseSerializer.SerializeToString(searchRequest);
        }

        /// <summary>
        /// Same as GetSerializeRequest, but only for a query fragment, so it gives the JSON of the
        /// query clause on its own.
        /// </summary>
        protected string GetSerializeQueryContainer(QueryContainer queryContainer)
        {
            return _elasticClient.RequestResponseSerializer.SerializeToString(queryContainer);
        }

        
        #endregion
    }
}
