/*
 * Turns a list of condition parameters into one NEST nested query, as part of the generic
 * Elasticsearch service class. Each condition's Field text is split into entries and resolved
 * through GetFieldName and GetFieldType. Conditions that a null value cannot serve are dropped.
 * The operator switch then appends clauses to a per-condition list, which is wrapped as one Bool
 * Should and added to the shared shoulds list. String fields also get clauses on the escape fields
 * that GetEscapeTermFullTextField returns, fed with NonUnicode and EscapeTerm forms of the value.
 * After the loop, logicType decides how the collected queries sit inside a NestedQuery at path.
 */
using TORDAREL.Core.ElasticSearch.Common;
using TORDAREL.Core.ElasticSearch.Helpers;
using TORDAREL.Core.ElasticSearch.Interfaces;
using TORDAREL.Core.ElasticSearch.Models;
using Nest;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace TORDAREL.Core.ElasticSearch.Services
{
    /// <summary>
    /// Elastic Search Util Class
    /// </summary>
    public abstract partial class ElasticSearchServices<T> : Disposable, IElasticSearchServices<T>, IDisposable where T : class
    {
        /// <summary>
        /// Builds one NestedQuery at the given path from a list of conditions. Each condition
        /// becomes a Bool query whose Should holds its alternatives (escape variants, or one clause
        /// per field), so any one alternative satisfies it. Those per-condition queries are then
        /// joined by logicType: And as Must, Or and Not as Should (the caller's Not group negates
        /// the nested query). Conditions with no
        /// field, or with a null value the operator cannot use, are skipped and do not appear at
        /// all. An unknown logicType returns null.
        /// </summary>
        protected QueryContainer BuildNestedConditionParam(
            string path,
            List<ConditionParam> nestedConditionParams,
            LogicType logicType)
        {
            // shoulds is the only state shared across iterations. It gathers the per-condition
            // queries in input order, and the logicType switch after the loop places it under Must
            // or Should. A skipped condition adds nothing here, so an input list that is empty, or
            // whose conditions are all skipped, reaches the final switch with shoulds still empty.
            var shoulds = new List<QueryContainer>();
            // Conditions are handled one at a time. Each builds its clauses in its own
            // shouldMustNots list, declared inside this loop, so no clause leaks from one
            // condition into the next. A null nestedConditionParams list makes this foreach throw
            // NullReferenceException before anything is built.
            foreach (var nestedConditionParam in nestedConditionParams)
            {
                // A condition without a field name cannot be mapped to the index and is ignored.
                if (string.IsNullOrEmpty(nestedConditionParam.Field))
                {
                    continue;
                }
                // Field may list several fields split by ',' or ';'. The first entry is the
                // default and supplies the name, type and escape fields used by the single-field
                // paths and by In, NotIn and the range operators.
                var fields = nestedConditionParam.Field.Split(',', ';');
                if (fields.Length == 0)
                {
                    continue;
                }
                // The first listed field's name and type drive every single-field branch, and In,
                // NotIn and the range operators use only this field.
                var fieldNameOrigin = fields.First();
                // defaultFieldName is the target of every single-field clause, of the In and NotIn
                // lists and of all range cases. It is computed from the first entry even when that
                // entry is later left out of dicFields because its type did not resolve.
                var defaultFieldName = GetFieldName(fieldNameOrigin);
                // defaultFieldType chooses the branch. typeof(string) turns on escape variants and
                // the empty-string cases, and the DateTime and numeric checks pick the range query
                // kind. Types are compared with ==, so a Nullable<int> field matches none of the
                // short, int or long tests and takes the fallback branch of each comparison case.
                var defaultFieldType = GetFieldType(fieldNameOrigin);
                //kiểm tra search nhiều trường hay không
                var dicFields = new Dictionary<string, string>();
                // dicFields maps each raw entry to its resolved name, and dicFieldTypes maps the
                // same entry to its type. Both are filled in the same step, so they always share
                // the same keys, and the multi-field loops can look up one dictionary with the
                // other's key without a missing-key failure.
                var dicFieldTypes = new Dictionary<string, Type>();
                // shouldMustNots is created fresh for each condition and holds that condition's
                // alternatives. The single-field and multi-field branches, the In and NotIn groups
                // and the range groups all append to it before the shared wrap at the end of the
                // loop body turns it into one Bool Should.
                var shouldMustNots = new List<QueryContainer>();
                // Dictionary.Add throws ArgumentException when the same field text appears twice
                // in the list. For example, "name,name" fails here instead of being de-duplicated.
                // Fields whose type or resolved name comes back empty are dropped and take no part
                // in the null check or the per-field loops below.
                foreach (var field in fields)
                {
                    // GetFieldName and GetFieldType get the raw entry text, and Split does not
                    // trim it. With Field set to "name, code" the second entry keeps its leading
                    // space and is looked up as " code", and it is also stored under that spaced
                    // key in both dictionaries.
                    var nameField = GetFieldName(field);
                    var fieldType = GetFieldType(field);
                    // An entry is kept only when both lookups succeed. For "name,other" where
                    // other has no resolvable type, dicFields holds only name. The multi-field
                    // loops then see one field, and that entry takes no part in the null-value
                    // type check below either.
                    if (fieldType == null || string.IsNullOrEmpty(nameField))
                    {
                        continue;
                    }
                    dicFields.Add(field, nameField);
                    dicFieldTypes.Add(field, fieldType);
                }
                //trong trường hợp value = NULL và operator khác Equal, NotEqual
                //hoặc value = NULL và nhiều field và field không phải kiểu string hoặc non nullable value type
                //=> skip ConditionParam hiện tại
                if (nestedConditionParam.Value == null
                    && (nestedConditionParam.Operator == OperatorType.StartWith
                    || nestedConditionParam.Operator == OperatorType.EndWith
                    || nestedConditionParam.Operator == OperatorType.Contain
                    || nestedConditionParam.Operator == OperatorType.Greater
                    || nestedConditionParam.Operator == OperatorType.GreaterThanEqual
                    || nestedConditionParam.Operator == OperatorType.Lower
                    || nestedConditionParam.Operator == OperatorType.LowerThanEqual
                    || nestedConditionParam.Operator == OperatorType.In
                    || nestedConditionParam.Operator == OperatorType.NotIn
                    || nestedConditionParam.Operator == OperatorType.InRange
                    || nestedConditionParam.Operator == OperatorType.InRangeDate
                    || nestedConditionParam.Operator == OperatorType.OutRange)
                )
                {
                    // Only Equal and NotEqual get past this check with a null value. Both have
                    // explicit branches that test for the field's absence or presence. Every
                    // operator listed here needs a concrete value to compare, pattern-match,
                    // enumerate or pattern-test against a range type, so a null value makes the
                    // condition vanish instead of reaching those branches.
                    continue;
                }

                // This second null check is reached only by Equal and NotEqual, since every other
                // operator with a null value was skipped just above. When dicFieldTypes is empty
                // the check is passed over and the condition goes on to the switch with its null
                // value.
                if (nestedConditionParam.Value == null
                    && dicFieldTypes.Any())
                {
                    var hasNonNullableField = false;
                    // Nullable.GetUnderlyingType returns null for every non-Nullable type,
                    // including reference types other than string. So a null value is accepted
                    // only when every listed field is a string or a Nullable<T>. One int, DateTime
                    // or class-typed field makes the whole condition skip.
                    foreach (var field in dicFieldTypes)
                    {
                        if (field.Value != typeof(string)
                            && Nullable.GetUnderlyingType(field.Value) == null)
                        {
                            hasNonNullableField = true;
                            break;
                        }
                    }
                    if (hasNonNullableField)
                    {
                        // Skipping here drops the condition entirely, so it neither matches nor
                        // excludes anything. For Field "code,label" where code resolves to int and
                        // label to string, an Equal condition with a null value disappears from
                        // the query instead of testing either field.
                        continue;
                    }
                }

                //kiểm tra tìm trên multi field
                var isSingle = fields.Length == 1;
                // A null value becomes the empty string here. From this point, the null and
                // empty-string branches must test nestedConditionParam.Value, not valueSearch, to
                // tell the two apart.
                var valueSearch = (nestedConditionParam.Value ?? string.Empty).ToString();
                // Each case either appends to shouldMustNots and breaks, letting the shared wrap
                // after the switch run, or exits early with continue. The single-field null and
                // empty-string branches add their own wrapped entry to shoulds before continuing.
                // A range case whose value has the wrong type continues without adding anything.
                switch (nestedConditionParam.Operator)
                {
                    // Equal uses phrase matching rather than term queries. On an analyzed text
                    // field, the value's tokens must appear in the same order, within the gap that
                    // GetSlop returns for this field type and operator. The Equal and NotEqual
                    // cases are the only ones that check Value for null or the empty string before
                    // building clauses.
                    case OperatorType.Equal:
                        // isSingle counts the raw entries the split produced, not the ones that
                        // survived the type lookup. "name,other" takes the multi-field path even
                        // when only name resolved, and "name" alone takes this branch.
                        if (isSingle)
                        {
                            //trường hợp value null
                            if (nestedConditionParam.Value == null)
                            {
                                // A Bool holding only a MustNot Exists matches nested objects
                                // where the field has no indexed value. Because Value is null, no
                                // phrase or escape clause follows it, so this is the condition's
                                // only alternative.
                                shouldMustNots.Add(new BoolQuery
                                {
                                    MustNot = new List<QueryContainer>
                                    {
                                        new ExistsQuery
                                        {
                                            // Name sets the query's _name, so a hit lists the
                                            // field name among its matched queries. Every clause
                                            // in this method uses the same text for Field and
                                            // Name, so a change to one usually belongs in the
                                            // other too.
                                            Field = defaultFieldName,
                                            Name = defaultFieldName
                                        }
                                    }
                                });
                                // The wrapped list goes straight into shoulds here. The continue
                                // after it skips the shared wrap at the end of the loop body, so
                                // this condition contributes exactly one entry and is not added
                                // twice.
                                shoulds.Add(new QueryContainer(new BoolQuery
                                {
                                    Should = shouldMustNots
                                }));
                                continue;
                            }

                            //trường hợp string với search empty : lấy field empty hoặc not exists
                            if (defaultFieldType == typeof(string) && valueSearch == string.Empty)
                            {
                                // The test reads valueSearch, so it fires when Value is an empty
                                // string and also for any non-null value whose ToString() returns
                                // empty. A null Value never reaches this point, because the branch
                                // above already handled it and moved on.
                                shouldMustNots.Add(new BoolQuery
                                {
                                    Must = new List<QueryContainer>
                                    {
                                        new ExistsQuery
                                        {
                                            Field = defaultFieldName,
                                            Name = defaultFieldName
                                        }
                                    },
                                    MustNot = new List<QueryContainer>
                                    {
                                        new WildcardQuery
                                        {
                                            // A wildcard of "*" matches any term in the field.
                                            // Putting it under MustNot beside Must Exists keeps
                                            // only nested objects where the field is present but
                                            // holds no term that the wildcard finds.
                                            Field = defaultFieldName,
                                            Name = defaultFieldName,
                                            Value = "*"
                                        }
                                    }
                                });
                                // The same early exit as the null branch: one wrapped entry goes
                                // into shoulds, then the loop moves to the next condition without
                                // reaching the shared wrap.
                                shoulds.Add(new QueryContainer(new BoolQuery
                                {
                                    Should = shouldMustNots
                                }));
                                continue;
                            }

                            //trường hợp value == something
                            shouldMustNots.Add(new MatchPhraseQuery
                            {
                                Field = defaultFieldName,
                                Name = defaultFieldName,
                                Query = valueSearch,
                                Slop = GetSlop(defaultFieldType, nestedConditionParam.Operator)
                            });
                            // Non-string fields stop after the plain phrase clause. For an int
                            // field with value 5, this condition's Should holds just one
                            // MatchPhraseQuery on the field, with the slop GetSlop returns for
                            // int.
                            if (defaultFieldType == typeof(string))
                            {
                                // Escape fields are looked up from the first listed field, even in
                                // the multi-field loop. Each of the three names is used only when
                                // non-empty. The first receives the value through NonUnicode, the
                                // second through EscapeTerm, and the third through both in that
                                // order.
                                var fieldEscapes = GetEscapeTermFullTextField(fieldNameOrigin);
                                // When GetEscapeTermFullTextField returns null, no variant is
                                // added and only the plain phrase clause remains. Each tuple item
                                // is checked on its own, so a tuple with only its second name set
                                // adds just the EscapeTerm variant.
                                if (fieldEscapes != null)
                                {
                                    // For a field whose tuple fills all three items, this
                                    // condition ends with four alternatives in shouldMustNots: the
                                    // raw value, its NonUnicode form, its EscapeTerm form and its
                                    // NonUnicode-then-EscapeTerm form. A match on any one
                                    // satisfies the condition.
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item1))
                                    {
                                        shouldMustNots.Add(new MatchPhraseQuery
                                        {
                                            Field = fieldEscapes.Item1,
                                            Name = fieldEscapes.Item1,
                                            Query = valueSearch.NonUnicode(),
                                            Slop = GetSlop(defaultFieldType, nestedConditionParam.Operator)
                                        });
                                    }

                                    // Each variant carries the same slop as the plain clause,
                                    // computed from the same field type and operator. All spelling
                                    // forms therefore tolerate the same word gap in a phrase.
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item2))
                                    {
                                        shouldMustNots.Add(new MatchPhraseQuery
                                        {
                                            Field = fieldEscapes.Item2,
                                            Name = fieldEscapes.Item2,
                                            Query = valueSearch.EscapeTerm(),
                                            Slop = GetSlop(defaultFieldType, nestedConditionParam.Operator)
                                        });
                                    }
                                    // For the third escape field, the output of NonUnicode is what
                                    // EscapeTerm receives. Swapping the two calls would give that
                                    // field a different text from the one this chain produces.
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item3))
                                    {
                                        shouldMustNots.Add(new MatchPhraseQuery
                                        {
                                            Field = fieldEscapes.Item3,
                                            Name = fieldEscapes.Item3,
                                            Query = valueSearch.NonUnicode().EscapeTerm(),
                                            Slop = GetSlop(defaultFieldType, nestedConditionParam.Operator)
                                        });
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Each listed field adds its own phrase match (plus escape variants
                            // for strings) to the same Should list. A match on any one field
                            // satisfies the condition.
                            foreach (var key in dicFields.Keys)
                            {
                                // Keys come from the split field list and were already filtered
                                // when the dictionaries were filled.
                                if (string.IsNullOrEmpty(key))
                                {
                                    continue;
                                }
                                // keyType and keyName come from the per-entry dictionaries. Each
                                // listed field is therefore matched under its own resolved name
                                // and typed by its own type, not the first entry's.
                                var keyType = dicFieldTypes[key];
                                var keyName = dicFields[key];
                                //trường hợp value null
                                if (nestedConditionParam.Value == null)
                                {
                                    shouldMustNots.Add(new BoolQuery
                                    {
                                        MustNot = new List<QueryContainer>
                                        {
                                            new ExistsQuery
                                            {
                                                Field = keyName,
                                                Name = keyName
                                            }
                                        }
                                    });
                                    shoulds.Add(new QueryContainer(new BoolQuery
                                    {
                                        Should = shouldMustNots
                                    }));
                                    continue;
                                }

                                //trường hợp string với search empty : lấy field empty hoặc not exists
                                if (keyType == typeof(string) && valueSearch == string.Empty)
                                {
                                    shouldMustNots.Add(new BoolQuery
                                    {
                                        Must = new List<QueryContainer>
                                        {
                                            new ExistsQuery
                                            {
                                                Field = keyName,
                                                Name = keyName
                                            }
                                        },
                                        MustNot = new List<QueryContainer>
                                        {
                                            new WildcardQuery
                                            {
                                                Field = keyName,
                                                Name = keyName,
                                                Value = "*"
                                            }
                                        }
                                    });
                                    shoulds.Add(new QueryContainer(new BoolQuery
                                    {
                                        Should = shouldMustNots
                                    }));
                                    continue;
                                }
                                //trường hợp value = something
                                shouldMustNots.Add(new MatchPhraseQuery
                                {
                                    Field = keyName,
                                    Name = keyName,
                                    Query = valueSearch,
                                    Slop = GetSlop(keyType, nestedConditionParam.Operator)
                                });
                                if (keyType == typeof(string))
                                {
                                    var fieldEscapes = GetEscapeTermFullTextField(fieldNameOrigin);
                                    if (fieldEscapes != null)
                                    {
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item1))
                                        {
                                            shouldMustNots.Add(new MatchPhraseQuery
                                            {
                                                Field = fieldEscapes.Item1,
                                                Name = fieldEscapes.Item1,
                                                Query = valueSearch.NonUnicode(),
                                                Slop = GetSlop(keyType, nestedConditionParam.Operator)
                                            });
                                        }

                                        if (!string.IsNullOrEmpty(fieldEscapes.Item2))
                                        {
                                            shouldMustNots.Add(new MatchPhraseQuery
                                            {
                                                Field = fieldEscapes.Item2,
                                                Name = fieldEscapes.Item2,
                                                Query = valueSearch.EscapeTerm(),
                                                Slop = GetSlop(keyType, nestedConditionParam.Operator)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item3))
                                        {
                                            shouldMustNots.Add(new MatchPhraseQuery
                                            {
                                                Field = fieldEscapes.Item3,
                                                Name = fieldEscapes.Item3,
                                                Query = valueSearch.NonUnicode().EscapeTerm(),
                                                Slop = GetSlop(keyType, nestedConditionParam.Operator)
                                            });
                                        }
                                    }
                                }
                            }
                        }
                        // break leads to the shared wrap. For a non-empty value, every per-field
                        // phrase clause and its escape variants end up as siblings under one
                        // Should, and any one of them satisfies the condition.
                        break;

                    // NotEqual has the same layout as Equal with the tests inverted. A null value
                    // checks for presence, an empty string checks for any wildcard term, and a
                    // concrete value becomes a MustNot over the phrase clause and its variants.
                    case OperatorType.NotEqual:
                        //kiểm tra tìm trên multi field
                        if (isSingle)
                        {
                            // A null value with NotEqual requires the field to exist, which is the
                            // complement of Equal null.
                            if (nestedConditionParam.Value == null)
                            {
                                shouldMustNots.Add(new BoolQuery
                                {
                                    Must = new List<QueryContainer>
                                    {
                                        new ExistsQuery
                                        {
                                            Field = defaultFieldName,
                                            Name = defaultFieldName
                                        }
                                    }
                                });
                                shoulds.Add(new QueryContainer(new BoolQuery
                                {
                                    Should = shouldMustNots
                                }));
                                continue;
                            }

                            //trường hợp string với search empty
                            if (defaultFieldType == typeof(string) && valueSearch == string.Empty)
                            {
                                // For an empty search string on a string field, NotEqual keeps
                                // nested objects whose field holds some term that "*" finds. This
                                // is the inverse of the Equal empty-string clause, which requires
                                // the field to exist with no such term.
                                shouldMustNots.Add(new BoolQuery
                                {
                                    Must = new List<QueryContainer>
                                    {
                                        new WildcardQuery
                                        {
                                            Field = defaultFieldName,
                                            Name = defaultFieldName,
                                            Value = "*"
                                        }
                                    }
                                });
                                shoulds.Add(new QueryContainer(new BoolQuery
                                {
                                    Should = shouldMustNots
                                }));
                                continue;
                            }
                            // The phrase match and its escape variants all go under one MustNot. A
                            // document is excluded if it matches any variant, so the value must
                            // differ in every spelling form.
                            var mustNots = new List<QueryContainer>
                            {
                                new MatchPhraseQuery
                                {
                                    // The plain phrase clause always sits first in mustNots, and
                                    // the escape variants follow in the same order and with the
                                    // same slop as in the Equal case.
                                    Field = defaultFieldName,
                                    Name = defaultFieldName,
                                    Query = valueSearch,
                                    Slop = GetSlop(defaultFieldType, nestedConditionParam.Operator)
                                }
                            };

                            // Non-string fields exclude only on the plain phrase. For a long field
                            // with value 7, nested objects whose field matches 7 are dropped. All
                            // others are kept, including those where the field is absent, since
                            // they match nothing under MustNot.
                            if (defaultFieldType == typeof(string))
                            {
                                // In this single-field branch the first entry is the only entry,
                                // so looking up escape fields through fieldNameOrigin reads the
                                // escape names of the field being tested.
                                var fieldEscapes = GetEscapeTermFullTextField(fieldNameOrigin);
                                if (fieldEscapes != null)
                                {
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item1))
                                    {
                                        mustNots.Add(new MatchPhraseQuery
                                        {
                                            Field = fieldEscapes.Item1,
                                            Name = fieldEscapes.Item1,
                                            Query = valueSearch.NonUnicode(),
                                            Slop = GetSlop(defaultFieldType, nestedConditionParam.Operator)
                                        });
                                    }

                                    if (!string.IsNullOrEmpty(fieldEscapes.Item2))
                                    {
                                        mustNots.Add(new MatchPhraseQuery
                                        {
                                            Field = fieldEscapes.Item2,
                                            Name = fieldEscapes.Item2,
                                            Query = valueSearch.EscapeTerm(),
                                            Slop = GetSlop(defaultFieldType, nestedConditionParam.Operator)
                                        });
                                    }
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item3))
                                    {
                                        mustNots.Add(new MatchPhraseQuery
                                        {
                                            Field = fieldEscapes.Item3,
                                            Name = fieldEscapes.Item3,
                                            Query = valueSearch.NonUnicode().EscapeTerm(),
                                            Slop = GetSlop(defaultFieldType, nestedConditionParam.Operator)
                                        });
                                    }
                                }
                            }

                            // The MustNot group is added as one alternative of this condition's
                            // Should list.
                            shouldMustNots.Add(new QueryContainer(new BoolQuery
                            {
                                MustNot = mustNots
                            }));
                        }
                        else //search multi field
                        {
                            // Each listed field gets its own MustNot group, and the groups are
                            // siblings under the condition's Should. A nested object passes when
                            // at least one of the fields differs from the value in every spelling
                            // form, even if another field equals it.
                            foreach (var key in dicFields.Keys)
                            {
                                if (string.IsNullOrEmpty(key))
                                {
                                    continue;
                                }
                                var keyType = dicFieldTypes[key];
                                var keyName = dicFields[key];
                                //trường hợp value null
                                if (nestedConditionParam.Value == null)
                                {
                                    shouldMustNots.Add(new BoolQuery
                                    {
                                        Must = new List<QueryContainer>
                                        {
                                            new ExistsQuery
                                            {
                                                Field = keyName,
                                                Name = keyName
                                            }
                                        }
                                    });
                                    shoulds.Add(new QueryContainer(new BoolQuery
                                    {
                                        Should = shouldMustNots
                                    }));
                                    continue;
                                }

                                //trường hợp string với search empty
                                if (keyType == typeof(string) && valueSearch == string.Empty)
                                {
                                    shouldMustNots.Add(new BoolQuery
                                    {
                                        Must = new List<QueryContainer>
                                        {
                                            new WildcardQuery
                                            {
                                                Field = keyName,
                                                Name = keyName,
                                                Value = "*"
                                            }
                                        }
                                    });
                                    shoulds.Add(new QueryContainer(new BoolQuery
                                    {
                                        Should = shouldMustNots
                                    }));
                                    continue;
                                }
                                //trường hợp value = something
                                var mustNots = new List<QueryContainer>();
                                // Unlike the single-field branch, a fresh mustNots list is built
                                // for each field here. One field's spelling variants therefore
                                // never exclude on behalf of another field.
                                mustNots.Add(new MatchPhraseQuery
                                {
                                    Field = keyName,
                                    Name = keyName,
                                    Query = valueSearch,
                                    Slop = GetSlop(keyType, nestedConditionParam.Operator)
                                });

                                if (keyType == typeof(string))
                                {
                                    var fieldEscapes = GetEscapeTermFullTextField(fieldNameOrigin);
                                    if (fieldEscapes != null)
                                    {
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item1))
                                        {
                                            mustNots.Add(new MatchPhraseQuery
                                            {
                                                Field = fieldEscapes.Item1,
                                                Name = fieldEscapes.Item1,
                                                Query = valueSearch.NonUnicode(),
                                                Slop = GetSlop(keyType, nestedConditionParam.Operator)
                                            });
                                        }

                                        if (!string.IsNullOrEmpty(fieldEscapes.Item2))
                                        {
                                            mustNots.Add(new MatchPhraseQuery
                                            {
                                                Field = fieldEscapes.Item2,
                                                Name = fieldEscapes.Item2,
                                                Query = valueSearch.EscapeTerm(),
                                                Slop = GetSlop(keyType, nestedConditionParam.Operator)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item3))
                                        {
                                            mustNots.Add(new MatchPhraseQuery
                                            {
                                                Field = fieldEscapes.Item3,
                                                Name = fieldEscapes.Item3,
                                                Query = valueSearch.NonUnicode().EscapeTerm(),
                                                Slop = GetSlop(keyType, nestedConditionParam.Operator)
                                            });
                                        }
                                    }
                                }
                                // The per-field MustNot group is appended inside the loop. For
                                // Field "a,b" with both entries resolved and a non-empty value,
                                // shouldMustNots holds two groups when the loop ends.
                                shouldMustNots.Add(new QueryContainer(new BoolQuery
                                {
                                    MustNot = mustNots
                                }));
                            }
                        }
                        break;

                    // StartWith, EndWith and Contain send query-string queries rather than phrase
                    // matches. The text BuildQueryStringWithPrefixSuffix returns is parsed with
                    // query-string syntax against DefaultField. None of these cases has a null or
                    // empty-string branch, since a null value was already skipped.
                    case OperatorType.StartWith:
                        //trường hợp value == something
                        //kiểm tra tìm trên multi field
                        if (isSingle)
                        {
                            // The argument 1 passed to BuildQueryStringWithPrefixSuffix selects
                            // the StartWith form. Every variant in this case, including escape
                            // fields and per-field clauses, must pass the same argument, or they
                            // would test a different pattern.
                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                            {
                                DefaultField = defaultFieldName,
                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                            }));
                            // Only string fields add escape variants. Other types stop after the
                            // single query-string clause on the default field.
                            if (defaultFieldType == typeof(string))
                            {
                                var fieldEscapes = GetEscapeTermFullTextField(fieldNameOrigin);
                                if (fieldEscapes != null)
                                {
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item1))
                                    {
                                        // The value is converted by NonUnicode before the helper
                                        // builds the pattern, so the prefix or suffix form wraps
                                        // the converted text, not the raw input.
                                        shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                        {
                                            DefaultField = fieldEscapes.Item1,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode(), 1)
                                        }));
                                    }
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item2))
                                    {
                                        shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                        {
                                            DefaultField = fieldEscapes.Item2,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.EscapeTerm(), 1)
                                        }));
                                    }
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item3))
                                    {
                                        shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                        {
                                            DefaultField = fieldEscapes.Item3,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode().EscapeTerm(), 1)
                                        }));
                                    }
                                }
                            }
                        }
                        else //tìm search trên multi field
                        {
                            // Each listed field gets its own query-string clause, so a match on
                            // any field satisfies the condition, beside that field's own escape
                            // fields.
                            foreach (var key in dicFields.Keys)
                            {
                                if (string.IsNullOrEmpty(key))
                                {
                                    continue;
                                }
                                // fName is the resolved name for this entry, so each query-string
                                // clause targets its own field through DefaultField. type decides
                                // whether that field also brings escape variants.
                                var fName = dicFields[key];
                                var type = dicFieldTypes[key];
                                shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                {
                                    DefaultField = fName,
                                    Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                }));
                                if (type == typeof(string))
                                {
                                    var fieldEscapes = GetEscapeTermFullTextField(key);
                                    if (fieldEscapes != null)
                                    {
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item1))
                                        {
                                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                            {
                                                DefaultField = fieldEscapes.Item1,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode(), 1)
                                            }));
                                        }
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item2))
                                        {
                                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                            {
                                                DefaultField = fieldEscapes.Item2,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.EscapeTerm(), 1)
                                            }));
                                        }
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item3))
                                        {
                                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                            {
                                                DefaultField = fieldEscapes.Item3,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode().EscapeTerm(), 1)
                                            }));
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // EndWith differs from StartWith only in the pattern argument. The clause
                    // layout, the string-only escape variants and the per-field loop are otherwise
                    // the same.
                    case OperatorType.EndWith:
                        //trường hợp value == something
                        //kiểm tra tìm trên multi field
                        if (isSingle)
                        {
                            // The argument 2 passed to BuildQueryStringWithPrefixSuffix selects
                            // the EndWith form. All variants in this case share it.
                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                            {
                                DefaultField = defaultFieldName,
                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2)
                            }));

                            // As in StartWith, a non-string default field ends with the one
                            // query-string clause on its own resolved name.
                            if (defaultFieldType == typeof(string))
                            {
                                var fieldEscapes = GetEscapeTermFullTextField(fieldNameOrigin);
                                if (fieldEscapes != null)
                                {
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item1))
                                    {
                                        shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                        {
                                            DefaultField = fieldEscapes.Item1,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode(), 2)
                                        }));
                                    }
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item2))
                                    {
                                        shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                        {
                                            DefaultField = fieldEscapes.Item2,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.EscapeTerm(), 2)
                                        }));
                                    }
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item3))
                                    {
                                        shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                        {
                                            DefaultField = fieldEscapes.Item3,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode().EscapeTerm(), 2)
                                        }));
                                    }
                                }
                            }
                        }
                        else //tìm search trên multi field
                        {
                            // Every listed field and each of its escape fields become sibling
                            // alternatives. For "a,b" with both string-typed and each tuple
                            // filling all three names, eight query-string clauses result: four per
                            // field.
                            foreach (var key in dicFields.Keys)
                            {
                                if (string.IsNullOrEmpty(key))
                                {
                                    continue;
                                }
                                var fName = dicFields[key];
                                var type = dicFieldTypes[key];
                                shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                {
                                    DefaultField = fName,
                                    Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2)
                                }));
                                if (type == typeof(string))
                                {
                                    var fieldEscapes = GetEscapeTermFullTextField(key);
                                    if (fieldEscapes != null)
                                    {
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item1))
                                        {
                                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                            {
                                                DefaultField = fieldEscapes.Item1,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode(), 2)
                                            }));
                                        }
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item2))
                                        {
                                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                            {
                                                DefaultField = fieldEscapes.Item2,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.EscapeTerm(), 2)
                                            }));
                                        }
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item3))
                                        {
                                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                            {
                                                DefaultField = fieldEscapes.Item3,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode().EscapeTerm(), 2)
                                            }));
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // Contain has the same layout as StartWith and EndWith, and only the pattern
                    // argument passed to the helper changes. A change to the layout of one of
                    // these three cases usually belongs in all three.
                    case OperatorType.Contain:
                        //trường hợp value == something
                        //kiểm tra tìm trên multi field
                        if (isSingle)
                        {
                            // The argument 3 passed to BuildQueryStringWithPrefixSuffix selects
                            // the Contain form. All variants in this case share it.
                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                            {
                                DefaultField = defaultFieldName,
                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                            }));

                            // A non-string default field gets only the plain query-string clause.
                            // The pattern is still built from valueSearch, the value's ToString()
                            // text.
                            if (defaultFieldType == typeof(string))
                            {
                                var fieldEscapes = GetEscapeTermFullTextField(fieldNameOrigin);
                                if (fieldEscapes != null)
                                {
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item1))
                                    {
                                        shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                        {
                                            DefaultField = fieldEscapes.Item1,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode(), 3)
                                        }));
                                    }
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item2))
                                    {
                                        shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                        {
                                            DefaultField = fieldEscapes.Item2,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.EscapeTerm(), 3)
                                        }));
                                    }
                                    if (!string.IsNullOrEmpty(fieldEscapes.Item3))
                                    {
                                        shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                        {
                                            DefaultField = fieldEscapes.Item3,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode().EscapeTerm(), 3)
                                        }));
                                    }
                                }
                            }
                        }
                        else //tìm search trên multi field
                        {
                            // Each entry is handled on its own. An entry whose type is not string
                            // still gets its plain query-string clause, even when the value is
                            // text, but it gets no escape variants.
                            foreach (var key in dicFields.Keys)
                            {
                                if (string.IsNullOrEmpty(key))
                                {
                                    continue;
                                }
                                var fName = dicFields[key];
                                var type = dicFieldTypes[key];
                                shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                {
                                    DefaultField = fName,
                                    Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                                }));
                                if (type == typeof(string))
                                {
                                    var fieldEscapes = GetEscapeTermFullTextField(key);
                                    if (fieldEscapes != null)
                                    {
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item1))
                                        {
                                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                            {
                                                DefaultField = fieldEscapes.Item1,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode(), 3)
                                            }));
                                        }
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item2))
                                        {
                                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                            {
                                                DefaultField = fieldEscapes.Item2,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.EscapeTerm(), 3)
                                            }));
                                        }
                                        if (!string.IsNullOrEmpty(fieldEscapes.Item3))
                                        {
                                            shouldMustNots.Add(new QueryContainer(new QueryStringQuery
                                            {
                                                DefaultField = fieldEscapes.Item3,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch.NonUnicode().EscapeTerm(), 3)
                                            }));
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // Greater picks the range query kind from the field type. DateTime uses
                    // DateRange with the raw text, short, int and long use LongRange, and float,
                    // double and decimal use Range with a double. Anything else uses TermRange on
                    // the raw text. Each clause is built through QueryContainerDescriptor<T>,
                    // whose method returns the QueryContainer added here.
                    case OperatorType.Greater:
                        //kiểm tra tìm trên multi field
                        if (isSingle)
                        {
                            // DateTime fields pass the raw value text to the date range unparsed.
                            // Its format must be one the index's date mapping accepts.
                            if (defaultFieldType == typeof(DateTime))
                            {
                                // If Value is a DateTime object, valueSearch holds its ToString()
                                // text in the current culture's general format, and that text is
                                // what the date range receives as its bound.
                                shouldMustNots.Add(new QueryContainerDescriptor<T>().DateRange(c => c
                                                .Field(defaultFieldName)
                                                .GreaterThan(valueSearch)));
                            }
                            else if (defaultFieldType == typeof(short)
                                || defaultFieldType == typeof(int)
                                || defaultFieldType == typeof(long))
                            {
                                // The value is parsed as Int64 for short, int and long alike. Text
                                // that is not a whole number, such as "10.5", or that overflows
                                // Int64 makes TryParse fail. In that case no clause is added for
                                // this field.
                                if (Int64.TryParse(valueSearch, out long valueLongSearch))
                                {
                                    // For value "10" on an int field, the clause is gt 10, so a
                                    // nested value of 10 fails and 11 passes.
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                    .Field(defaultFieldName)
                                                    .GreaterThan(valueLongSearch)));
                                }
                            }
                            else if (defaultFieldType == typeof(float)
                                || defaultFieldType == typeof(double)
                                || defaultFieldType == typeof(decimal))
                            {
                                // Float, double and decimal fields are all parsed as double, so a
                                // decimal bound loses precision beyond double range. Text that
                                // does not parse adds no clause.
                                if (Double.TryParse(valueSearch, out double valueDoubleSearch))
                                {
                                    // Double.TryParse without a format provider reads the text
                                    // with the current culture. Whether "1.5" or "1,5" parses as
                                    // one and a half depends on the running thread's culture.
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                        .Field(defaultFieldName)
                                                        .GreaterThan(valueDoubleSearch)));
                                }
                            }
                            else
                            {
                                // Every other type, including string and the nullable numerics,
                                // gets a TermRange on the raw text. The comparison is by
                                // characters, so "9" counts as greater than "10".
                                shouldMustNots.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                      .Field(defaultFieldName)
                                                      .GreaterThan(valueSearch)));
                            }
                        }
                        else //tìm search trên multi field
                        {
                            // Each field gets a range clause suited to its own type as an
                            // alternative. A field whose parse fails contributes nothing, while
                            // the others still apply.
                            foreach (var key in dicFields.Keys)
                            {
                                // fName and type are per entry. For Field "price,created" with
                                // price a double and created a DateTime, the loop yields a Range
                                // clause and a DateRange clause side by side, and either one
                                // satisfies the condition.
                                var fName = dicFields[key];
                                var type = dicFieldTypes[key];
                                if (type == typeof(DateTime))
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().DateRange(c => c
                                               .Field(fName)
                                               .GreaterThan(valueSearch)));
                                }
                                else if (type == typeof(short)
                                || type == typeof(int)
                                || type == typeof(long))
                                {
                                    if (Int64.TryParse(valueSearch, out long valueLongSearch))
                                    {
                                        shouldMustNots.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                        .Field(fName)
                                                        .GreaterThan(valueLongSearch)));
                                    }
                                }
                                else if (type == typeof(float)
                                || type == typeof(double)
                                || type == typeof(decimal))
                                {
                                    if (Double.TryParse(valueSearch, out double valueDoubleSearch))
                                    {
                                        shouldMustNots.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                          .Field(fName)
                                                          .GreaterThan(valueDoubleSearch)));
                                    }
                                }
                                else
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                        .Field(fName)
                                                        .GreaterThan(valueSearch)));
                                }
                            }
                        }
                        break;

                    // GreaterThanEqual repeats the Greater layout with inclusive bounds. For value
                    // "10" on a long field, a nested value of 10 now passes as well.
                    case OperatorType.GreaterThanEqual:
                        //kiểm tra tìm trên multi field
                        if (isSingle)
                        {
                            if (defaultFieldType == typeof(DateTime))
                            {
                                shouldMustNots.Add(new QueryContainerDescriptor<T>().DateRange(c => c
                                                .Field(defaultFieldName)
                                                .GreaterThanOrEquals(valueSearch)));
                            }
                            else if (defaultFieldType == typeof(short)
                                || defaultFieldType == typeof(int)
                                || defaultFieldType == typeof(long))
                            {
                                // A failed parse leaves this alternative out. If it was the only
                                // one, the condition's Should list ends up with no clauses.
                                if (Int64.TryParse(valueSearch, out long valueLongSearch))
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                    .Field(defaultFieldName)
                                                    .GreaterThanOrEquals(valueLongSearch)));
                                }
                            }
                            else if (defaultFieldType == typeof(float)
                                || defaultFieldType == typeof(double)
                                || defaultFieldType == typeof(decimal))
                            {
                                if (Double.TryParse(valueSearch, out double valueDoubleSearch))
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                          .Field(defaultFieldName)
                                                          .GreaterThanOrEquals(valueDoubleSearch)));
                                }
                            }
                            else
                            {
                                // This is an inclusive term range on the raw text. For a keyword
                                // holding "abc", the value "abc" passes, and so does any text that
                                // sorts after it.
                                shouldMustNots.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                  .Field(defaultFieldName)
                                                  .GreaterThanOrEquals(valueSearch)));
                            }
                        }
                        else //tìm search trên multi field
                        {
                            // Per-entry range kinds as in Greater, with inclusive bounds. A field
                            // whose parse fails adds nothing, and the remaining fields still count
                            // as alternatives.
                            foreach (var key in dicFields.Keys)
                            {
                                var fName = dicFields[key];
                                var type = dicFieldTypes[key];
                                if (type == typeof(DateTime))
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().DateRange(c => c
                                               .Field(fName)
                                               .GreaterThanOrEquals(valueSearch)));
                                }
                                else if (type == typeof(short)
                                || type == typeof(int)
                                || type == typeof(long))
                                {
                                    if (Int64.TryParse(valueSearch, out long valueLongSearch))
                                    {
                                        shouldMustNots.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                        .Field(fName)
                                                        .GreaterThanOrEquals(valueLongSearch)));
                                    }
                                }
                                else if (type == typeof(float)
                                || type == typeof(double)
                                || type == typeof(decimal))
                                {
                                    if (Double.TryParse(valueSearch, out double valueDoubleSearch))
                                    {
                                        shouldMustNots.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                          .Field(fName)
                                                          .GreaterThanOrEquals(valueDoubleSearch)));
                                    }
                                }
                                else
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                        .Field(fName)
                                                        .GreaterThanOrEquals(valueSearch)));
                                }
                            }
                        }
                        break;

                    // Lower mirrors Greater with strict less-than bounds. For value "10" on an int
                    // field, 9 passes and 10 does not.
                    case OperatorType.Lower:
                        //kiểm tra tìm trên multi field
                        if (isSingle)
                        {
                            if (defaultFieldType == typeof(DateTime))
                            {
                                shouldMustNots.Add(new QueryContainerDescriptor<T>().DateRange(c => c
                                                 .Field(defaultFieldName)
                                                 .LessThan(valueSearch)));
                            }
                            else if (defaultFieldType == typeof(short)
                                || defaultFieldType == typeof(int)
                                || defaultFieldType == typeof(long))
                            {
                                // Int64.TryParse accepts a leading sign, so "-5" on a long field
                                // gives lt -5. Text with a decimal point, such as "2.0", does not
                                // parse and adds nothing.
                                if (Int64.TryParse(valueSearch, out long valueLongSearch))
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                    .Field(defaultFieldName)
                                                    .LessThan(valueLongSearch)));
                                }
                            }
                            else if (defaultFieldType == typeof(float)
                                || defaultFieldType == typeof(double)
                                || defaultFieldType == typeof(decimal))
                            {
                                if (Double.TryParse(valueSearch, out double valueDoubleSearch))
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                        .Field(defaultFieldName)
                                                        .LessThan(valueDoubleSearch)));
                                }
                            }
                            else
                            {
                                // On text, lt "b" keeps "a" and "abc", but not "b" or "ba",
                                // because the order is by characters.
                                shouldMustNots.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                .Field(defaultFieldName)
                                                .LessThan(valueSearch)));
                            }
                        }
                        else //tìm search trên multi field
                        {
                            foreach (var key in dicFields.Keys)
                            {
                                var fName = dicFields[key];
                                var type = dicFieldTypes[key];

                                // Each entry chooses its own range kind. For a string entry the
                                // raw text becomes a strict upper bound in character order.
                                if (type == typeof(DateTime))
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().DateRange(c => c
                                                .Field(fName)
                                                .LessThan(valueSearch)));
                                }
                                else if (type == typeof(short)
                                || type == typeof(int)
                                || type == typeof(long))
                                {
                                    if (Int64.TryParse(valueSearch, out long valueLongSearch))
                                    {
                                        shouldMustNots.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                        .Field(fName)
                                                        .LessThan(valueLongSearch)));
                                    }
                                }
                                else if (type == typeof(float)
                                || type == typeof(double)
                                || type == typeof(decimal))
                                {
                                    if (Double.TryParse(valueSearch, out double valueDoubleSearch))
                                    {
                                        shouldMustNots.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                          .Field(fName)
                                                          .LessThan(valueDoubleSearch)));
                                    }
                                }
                                else
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                        .Field(fName)
                                                        .LessThan(valueSearch)));
                                }
                            }
                        }
                        break;

                    // LowerThanEqual uses inclusive upper bounds. For the same value, it is the
                    // complement of Greater on fields that hold a single value.
                    case OperatorType.LowerThanEqual:
                        //kiểm tra tìm trên multi field
                        if (isSingle)
                        {
                            if (defaultFieldType == typeof(DateTime))
                            {
                                shouldMustNots.Add(new QueryContainerDescriptor<T>().DateRange(c => c
                                                .Field(defaultFieldName)
                                                .LessThanOrEquals(valueSearch)));
                            }
                            else if (defaultFieldType == typeof(short)
                                || defaultFieldType == typeof(int)
                                || defaultFieldType == typeof(long))
                            {
                                // Same Int64 parse as the other comparisons. "7" gives lte 7, so 7
                                // and every smaller number pass.
                                if (Int64.TryParse(valueSearch, out long valueLongSearch))
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                    .Field(defaultFieldName)
                                                    .LessThanOrEquals(valueLongSearch)));
                                }
                            }
                            else if (defaultFieldType == typeof(float)
                                || defaultFieldType == typeof(double)
                                || defaultFieldType == typeof(decimal))
                            {
                                if (Double.TryParse(valueSearch, out double valueDoubleSearch))
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                        .Field(defaultFieldName)
                                                        .LessThanOrEquals(valueDoubleSearch)));
                                }
                            }
                            else
                            {
                                // Inclusive term range on the raw text. For value "m", the texts
                                // "m" and "apple" pass and "n" does not.
                                shouldMustNots.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                .Field(defaultFieldName)
                                                .LessThanOrEquals(valueSearch)));
                            }
                        }
                        else //tìm search trên multi field
                        {
                            // The per-field loop accepts a nested object when any listed field is
                            // at or below the value under that field's own range kind.
                            foreach (var key in dicFields.Keys)
                            {
                                var fName = dicFields[key];
                                var type = dicFieldTypes[key];

                                if (type == typeof(DateTime))
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().DateRange(c => c
                                                .Field(fName)
                                                .LessThanOrEquals(valueSearch)));
                                }
                                else if (type == typeof(short)
                                || type == typeof(int)
                                || type == typeof(long))
                                {
                                    if (Int64.TryParse(valueSearch, out long valueLongSearch))
                                    {
                                        shouldMustNots.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                        .Field(fName)
                                                        .LessThanOrEquals(valueLongSearch)));
                                    }
                                }
                                else if (type == typeof(float)
                                || type == typeof(double)
                                || type == typeof(decimal))
                                {
                                    if (Double.TryParse(valueSearch, out double valueDoubleSearch))
                                    {
                                        shouldMustNots.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                          .Field(fName)
                                                          .LessThanOrEquals(valueDoubleSearch)));
                                    }
                                }
                                else
                                {
                                    shouldMustNots.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                        .Field(fName)
                                                        .LessThanOrEquals(valueSearch)));
                                }
                            }
                        }

                        break;

                    // In ignores every entry but the first, even when Field lists several. For a
                    // list holding "a", null and "" on a string field, listShouldIns ends with a
                    // query-string clause for "a", a missing-field clause and an exists-but-empty
                    // clause.
                    case OperatorType.In:
                        var listShouldIns = new List<QueryContainer>();
                        // The value is cast straight to IEnumerable, so a value that does not
                        // implement it throws InvalidCastException here. A plain string is itself
                        // enumerable and is walked one character at a time. For example, "abc"
                        // yields three query-string clauses, "a", "b" and "c", not one clause for
                        // the whole word.
                        foreach (var val in (IEnumerable)nestedConditionParam.Value)
                        {
                            // A null element in the list matches documents where the field is
                            // missing.
                            if (val == null)
                            {
                                listShouldIns.Add(new BoolQuery
                                {
                                    MustNot = new List<QueryContainer>
                                    {
                                        new ExistsQuery
                                        {
                                            Field = defaultFieldName,
                                            Name = defaultFieldName
                                        }
                                    }
                                });
                            }
                            else
                            {
                                // Elements are turned into text with ToString(). A numeric element
                                // 5 becomes "5", and a DateTime element becomes its
                                // current-culture text.
                                var valueIn = (val ?? string.Empty).ToString();
                                //trường hợp string với search empty : lấy field empty hoặc not exists
                                if (defaultFieldType == typeof(string) && valueIn == string.Empty)
                                {
                                    // Only string fields treat an empty element this way. On other
                                    // field types, an empty element falls through to the
                                    // query-string branch with an empty query.
                                    listShouldIns.Add(new BoolQuery
                                    {
                                        Must = new List<QueryContainer>
                                        {
                                            new ExistsQuery
                                            {
                                                Field = defaultFieldName,
                                                Name = defaultFieldName
                                            }
                                        },
                                        MustNot = new List<QueryContainer>
                                        {
                                            new WildcardQuery
                                            {
                                                Field = defaultFieldName,
                                                Name = defaultFieldName,
                                                Value = "*"
                                            }
                                        }
                                    });
                                }
                                else
                                {
                                    // Other elements are passed as query-string syntax against the
                                    // default field only, without escaping. Characters that have
                                    // meaning in that syntax take effect. Escape fields and the
                                    // other listed fields are not searched.
                                    listShouldIns.Add(new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = valueIn
                                    });
                                }
                            }
                        }
                        // All list elements sit under one Should, so the field matching any single
                        // element satisfies In. An empty list gives a Should with no clauses.
                        shouldMustNots.Add(new QueryContainer(new BoolQuery
                        {
                            Should = listShouldIns
                        }));
                        break;

                    // NotIn builds the same per-element clauses as In but places them under
                    // MustNot, so each element acts as an exclusion on the default field, and the
                    // multi-field dictionaries play no part.
                    case OperatorType.NotIn:
                        var listShouldNotIns = new List<QueryContainer>();
                        // The same cast as for In applies. A non-enumerable value throws, and a
                        // string value is split into its characters, each of which becomes its own
                        // excluded term.
                        foreach (var val in (IEnumerable)nestedConditionParam.Value)
                        {
                            if (val == null)
                            {
                                // Under the MustNot below, a null element excludes documents where
                                // the field is missing.
                                listShouldNotIns.Add(new BoolQuery
                                {
                                    MustNot = new List<QueryContainer>
                                    {
                                        new ExistsQuery
                                        {
                                            Field = defaultFieldName,
                                            Name = defaultFieldName
                                        }
                                    }
                                });
                            }
                            else
                            {
                                // As in In, an element becomes text through ToString() before the
                                // empty-string test decides its clause.
                                var valueIn = (val ?? string.Empty).ToString();
                                //trường hợp string với search empty : lấy field empty hoặc not exists
                                if (defaultFieldType == typeof(string) && valueIn == string.Empty)
                                {
                                    // Under the MustNot below, an empty-string element excludes
                                    // documents whose value is present and empty.
                                    listShouldNotIns.Add(new BoolQuery
                                    {
                                        Must = new List<QueryContainer>
                                        {
                                            new ExistsQuery
                                            {
                                                Field = defaultFieldName,
                                                Name = defaultFieldName
                                            }
                                        },
                                        MustNot = new List<QueryContainer>
                                        {
                                            new WildcardQuery
                                            {
                                                Field = defaultFieldName,
                                                Name = defaultFieldName,
                                                Value = "*"
                                            }
                                        }
                                    });
                                }
                                else
                                {
                                    // Non-empty elements are sent as raw query-string text. For an
                                    // element "a b" the parser sees two terms and, under its
                                    // default OR operator, a nested object with either term is
                                    // excluded.
                                    listShouldNotIns.Add(new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = valueIn
                                    });
                                }
                            }
                        }
                        // Every element sits under one MustNot, so a document matching any element
                        // is excluded.
                        shouldMustNots.Add(new QueryContainer(new BoolQuery
                        {
                            MustNot = listShouldNotIns
                        }));
                        break;

                    // InRange uses only the first entry and reads its bounds from a RangeValue.
                    // Any other value type makes the condition vanish through the continue just
                    // below.
                    case OperatorType.InRange:
                        var queriesRange = new List<QueryContainer>();
                        ///value này phải kiểu RangeValue
                        if (!(nestedConditionParam.Value is RangeValue rangeValue))
                        {
                            // This continue leaves the condition with no entry in shoulds at all,
                            // not even an empty group.
                            continue;
                        }

                        // Each bound is added only when present, so a RangeValue with only Start
                        // or only End gives a one-sided, inclusive range. Both bounds are
                        // inclusive (>= start, <= end).
                        if (rangeValue.Start != null)
                        {
                            if (defaultFieldType == typeof(short)
                                || defaultFieldType == typeof(int)
                                || defaultFieldType == typeof(long))
                            {
                                // Bounds are turned into text through ToString() and parsed again.
                                // For Start 5 and End 9 on an int field, the clauses are gte 5 and
                                // lte 9, so 5 through 9 pass.
                                if (Int64.TryParse(rangeValue.Start.ToString(), out long valueStart))
                                {
                                    queriesRange.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                    .Field(defaultFieldName)
                                                    .GreaterThanOrEquals(valueStart)));
                                }
                            }
                            else if (defaultFieldType == typeof(float)
                                || defaultFieldType == typeof(double)
                                || defaultFieldType == typeof(decimal))
                            {
                                // Float, double and decimal bounds parse as double under the
                                // current culture, the same as in the comparison cases.
                                if (Double.TryParse(rangeValue.Start.ToString(), out double valueStart))
                                {
                                    queriesRange.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                        .Field(defaultFieldName)
                                                        .GreaterThanOrEquals(valueStart)));
                                }
                            }
                            else
                            {
                                // Types that are neither integer nor floating point, including
                                // DateTime and nullable numerics, compare the bound's ToString()
                                // text as a term range. For these types, ordering is by string,
                                // not by value.
                                queriesRange.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                        .Field(defaultFieldName)
                                                        .GreaterThanOrEquals(rangeValue.Start.ToString())));
                            }
                        }

                        // End is handled independently of Start. A RangeValue with only End 9
                        // gives just lte 9, leaving the lower side open.
                        if (rangeValue.End != null)
                        {
                            if (defaultFieldType == typeof(short)
                                || defaultFieldType == typeof(int)
                                || defaultFieldType == typeof(long))
                            {
                                if (Int64.TryParse(rangeValue.End.ToString(), out long valueEnd))
                                {
                                    queriesRange.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                     .Field(defaultFieldName)
                                                     .LessThanOrEquals(valueEnd)));
                                }
                            }
                            else if (defaultFieldType == typeof(float)
                                || defaultFieldType == typeof(double)
                                || defaultFieldType == typeof(decimal))
                            {
                                if (Double.TryParse(rangeValue.End.ToString(), out double valueEnd))
                                {
                                    queriesRange.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                        .Field(defaultFieldName)
                                                        .LessThanOrEquals(valueEnd)));
                                }
                            }
                            else
                            {
                                // As with the start, the text form of End is compared by
                                // characters on this path, so an End of "10" ranks below "9".
                                queriesRange.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                        .Field(defaultFieldName)
                                                        .LessThanOrEquals(rangeValue.End.ToString())));
                            }
                        }

                        // Both bounds sit in Must, so both must hold. A RangeValue with both
                        // bounds null or unparsable gives an empty Must list.
                        shouldMustNots.Add(new QueryContainer(new BoolQuery
                        {
                            Must = queriesRange
                        }));

                        break;

                    // InRangeDate needs a RangeDateValue and always builds DateRange clauses on
                    // the first entry, whatever type that field resolved to.
                    case OperatorType.InRangeDate:
                        ///value này phải kiểu RangeDateValue
                        if (!(nestedConditionParam.Value is RangeDateValue rangeDateValue))
                        {
                            // A value of another type drops the condition without adding anything
                            // to shoulds.
                            continue;
                        }

                        // Collected bounds go into Must below. With neither StartDate nor EndDate
                        // set, the list stays empty.
                        var queriesDateRange = new List<QueryContainer>();
                        if (rangeDateValue.StartDate.HasValue)
                        {
                            var start = rangeDateValue.StartDate.Value;
                            // The start bound is moved to midnight of its day, dropping any time
                            // of day in the input. For a start of day D at 15:30, the bound
                            // becomes D 00:00:00.000, so the whole first day is included. The
                            // result has Kind Unspecified, so the "o" format writes it without an
                            // offset.
                            var startDateString = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, 0).ToString("o");
                            // The string form is sent as the bound, so the index parses it with
                            // the field's date format. With no offset and no time zone set on the
                            // range, Elasticsearch reads it as UTC.
                            queriesDateRange.Add(new QueryContainerDescriptor<T>().DateRange(c => c
                                                   .Field(defaultFieldName)
                                                   .GreaterThanOrEquals(startDateString)));
                        }
                        if (rangeDateValue.EndDate.HasValue)
                        {
                            var end = rangeDateValue.EndDate.Value;
                            // The end bound is pushed to the last millisecond of its day, D
                            // 23:59:59.999. This makes the end day inclusive no matter what time
                            // the input carried. Like the start, it is written with "o" and no
                            // offset.
                            var endDateString = new DateTime(end.Year, end.Month, end.Day, 23, 59, 59, 999).ToString("o");
                            // For an end of day D at 08:00, the bound becomes D 23:59:59.999, so a
                            // nested value of D 21:00 still passes.
                            queriesDateRange.Add(new QueryContainerDescriptor<T>().DateRange(c => c
                                                 .Field(defaultFieldName)
                                                 .LessThanOrEquals(endDateString)));
                        }

                        // The start-of-day and end-of-day clauses must both hold, giving an
                        // inclusive span of whole days.
                        shouldMustNots.Add(new QueryContainer(new BoolQuery
                        {
                            Must = queriesDateRange
                        }));

                        break;

                    // OutRange is the complement of InRange with exclusive bounds. For Start 10
                    // and End 20 on an int field, the clauses are lt 10 and gt 20, so 5 and 25
                    // pass while 10, 15 and 20 do not.
                    case OperatorType.OutRange:
                        ///value này phải kiểu RangeValue
                        if (!(nestedConditionParam.Value is RangeValue outRangeValue))
                        {
                            // As with InRange, a value that is not a RangeValue drops the
                            // condition entirely.
                            continue;
                        }

                        var queriesOutRange = new List<QueryContainer>();
                        // The start bound becomes a strict "less than" clause and the end bound a
                        // strict "greater than" clause. Both are collected into the same Should list
                        // below.
                        if (outRangeValue.Start != null)
                        {
                            if (defaultFieldType == typeof(short)
                                || defaultFieldType == typeof(int)
                                || defaultFieldType == typeof(long))
                            {
                                // With only Start 10 given, the Should holds just lt 10, so the
                                // condition keeps only values below the start.
                                if (Int64.TryParse(outRangeValue.Start.ToString(), out long valueStart))
                                {
                                    queriesOutRange.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                    .Field(defaultFieldName)
                                                    .LessThan(valueStart)));
                                }
                            }
                            else if (defaultFieldType == typeof(float)
                                || defaultFieldType == typeof(double)
                                || defaultFieldType == typeof(decimal))
                            {
                                if (Double.TryParse(outRangeValue.Start.ToString(), out double valueStart))
                                {
                                    queriesOutRange.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                        .Field(defaultFieldName)
                                                        .LessThan(valueStart)));
                                }
                            }
                            else
                            {
                                // Non-numeric types compare the bound text by characters, as in
                                // InRange.
                                queriesOutRange.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                        .Field(defaultFieldName)
                                                        .LessThan(outRangeValue.Start.ToString())));
                            }
                        }

                        if (outRangeValue.End != null)
                        {
                            if (defaultFieldType == typeof(short)
                                || defaultFieldType == typeof(int)
                                || defaultFieldType == typeof(long))
                            {
                                // End 20 on a long field gives gt 20. The value 20 itself is
                                // outside this clause and is matched only if the start clause
                                // accepts it.
                                if (Int64.TryParse(outRangeValue.End.ToString(), out long valueEnd))
                                {
                                    queriesOutRange.Add(new QueryContainerDescriptor<T>().LongRange(c => c
                                                     .Field(defaultFieldName)
                                                     .GreaterThan(valueEnd)));
                                }
                            }
                            else if (defaultFieldType == typeof(float)
                                || defaultFieldType == typeof(double)
                                || defaultFieldType == typeof(decimal))
                            {
                                if (Double.TryParse(outRangeValue.End.ToString(), out double valueEnd))
                                {
                                    queriesOutRange.Add(new QueryContainerDescriptor<T>().Range(c => c
                                                        .Field(defaultFieldName)
                                                        .GreaterThan(valueEnd)));
                                }
                            }
                            else
                            {
                                // Text end bound with a strict greater-than in character order,
                                // the mirror of the start clause above.
                                queriesOutRange.Add(new QueryContainerDescriptor<T>().TermRange(c => c
                                                        .Field(defaultFieldName)
                                                        .GreaterThan(outRangeValue.End.ToString())));
                            }
                        }

                        // The collected "less than start" and "greater than end" clauses are
                        // joined under Should: either side is enough.
                        shouldMustNots.Add(new QueryContainer(new BoolQuery
                        {
                            Should = queriesOutRange
                        }));
                        break;
                }

                // The clauses of one condition are alternatives: escape variants, per-field
                // clauses, or the single range group. Wrapping them in Should means any one of
                // them satisfies the condition. Cases that exit with continue have already added
                // their own entry.
                shoulds.Add(new QueryContainer(new BoolQuery { Should = shouldMustNots }));
            }

            // All per-condition queries sit inside one NestedQuery at path, so every clause refers
            // to fields of the same nested object. logicType only changes whether the entries
            // combine under Must or Should.
            switch (logicType)
            {
                case LogicType.And:
                    // And: every condition must match within the same nested object at path.
                    return new QueryContainer(new NestedQuery
                    {
                        Path = path,
                        Query = new BoolQuery { Must = shoulds }
                    });

                case LogicType.Or:
                    // Or: at least one condition must match within a nested object at path.
                    return new QueryContainer(new NestedQuery
                    {
                        Path = path,
                        Query = new BoolQuery { Should = shoulds }
                    });

                case LogicType.Not:
                    // Not: the conditions are listed as alternatives; the Not group around this
                    // query excludes a document when any nested object matches any of them.
                    return new QueryContainer(new NestedQuery
                    {
                        Path = path,
                        Query = new BoolQuery { Should = shoulds }
                    });

                default:
                    // A logicType outside And, Or and Not returns null, so callers must handle a
                    // null result.
                    return null;
            }
        }
    }
}
