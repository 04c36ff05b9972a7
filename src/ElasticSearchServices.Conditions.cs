/*
 * Turns one filter condition, made of a field list, an operator and a value, into a NEST
 * QueryContainer for an Elasticsearch search, or into null when the condition cannot be expressed.
 * BuildConditionParam splits the field text on ',' and ';' and resolves each entry through
 * GetFieldName and GetFieldType. Before building anything, it rejects unusable combinations of
 * null values, field types and value shapes. A switch on the operator then builds the query:
 * single-field forms use the first field's name and type, while multi-field forms OR one clause
 * per entry in a bool should. Nested paths are wrapped in a NestedQuery from GetNestedPath, and
 * string fields may add companion-field variants from GetEscapeTermFullTextField.
 */
using Nest;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TORDAREL.Core.ElasticSearch.Common;
using TORDAREL.Core.ElasticSearch.Helpers;
using TORDAREL.Core.ElasticSearch.Interfaces;

namespace TORDAREL.Core.ElasticSearch.Services
{
    public abstract partial class ElasticSearchServices<T> : Disposable, IElasticSearchServices<T> where T : class
    {
        /// <summary>
        /// Builds one search-engine query from a single filter condition, or returns null when the
        /// condition cannot be turned into a query. Callers must treat null as "no clause" rather
        /// than "match nothing". Field may list several fields separated by ',' or ';'; in that
        /// case every branch ORs one sub-query per field inside a bool "should".
        /// </summary>
        protected QueryContainer BuildConditionParam(ConditionParam conditionParam)
        {
            // Null and "" both end here, but a Field made only of spaces passes, because
            // IsNullOrEmpty does not trim. Such text goes to GetFieldName and GetFieldType
            // unchanged, and their answers decide whether the validation loop below rejects it.
            if (string.IsNullOrEmpty(conditionParam.Field))
                return null;
            // Splitting never yields an empty array for a non-empty string, so the length check
            // below only guards the contract. An input such as "a,,b" does yield an empty entry;
            // GetFieldName/GetFieldType then decide whether the whole condition is rejected at the
            // loop below.
            var fields = conditionParam.Field.Split(new[] { ',', ';' });
            if (fields.Length == 0)
                return null;
            // The first listed field decides the type and name used by all single-field branches,
            // and by the In, NotIn, range and date-range branches even when several fields are
            // listed.
            var firstField = fields.First();

            // GetFieldName runs for the first entry here and runs again for the same entry inside
            // the validation loop. The single-field branches and the list and range operators read
            // this copy. The multi-field loops read each entry's copy from dicFieldName instead.
            var defaultFieldName = GetFieldName(firstField);

            // A null type is not tested on this line. The validation loop resolves the same first
            // entry again and returns null when its type comes back null, so type is set in every
            // branch below whenever GetFieldType answers the same for the same entry.
            var type = GetFieldType(firstField);
            // Keys are the raw split entries and are not trimmed. For "Name, Age" the second key
            // is " Age" with its leading space, and the multi-field loops look entries up by that
            // same raw text.
            Dictionary<string, string> dicFieldName = new Dictionary<string, string>();
            // dicFieldType has two readers: the nullability test for null values just below, and
            // the per-entry type forks of the multi-field branches. Its keys are added in the same
            // loop step as dicFieldName's, so both dictionaries always hold the same set of keys.
            Dictionary<string, Type> dicFieldType = new Dictionary<string, Type>();
            // Every listed field must resolve to both a name and a type, otherwise the whole
            // condition is dropped, not just that field. Listing the same field twice makes
            // Dictionary.Add throw, because both dictionaries are keyed by the raw field text.
            foreach (var field in fields)
            {
                var name = GetFieldName(field);
                var eType = GetFieldType(field);
                // For "Title,Unknown", a valid Title does not rescue the condition. The first
                // entry that resolves to an empty name or a null type returns null before later
                // entries are examined, and nothing already added to the dictionaries is used.
                if (eType == null || string.IsNullOrEmpty(name))
                    return null;
                dicFieldName.Add(field, name);
                dicFieldType.Add(field, eType);
            }
            // A null value is meaningful only for operators that can express "is missing". Text
            // matching, comparisons, lists and ranges have nothing to compare against, so they
            // return null here.
            if (conditionParam.Value == null)
            {
                // With a null value, only Equal, NotEqual, ExistsProp, NotExistsProp and operators
                // missing from this list get past this test. An unlisted operator still ends at
                // the default case, which returns null.
                if (conditionParam.Operator == OperatorType.StartWith
                    || conditionParam.Operator == OperatorType.EndWith
                    || conditionParam.Operator == OperatorType.Contain
                    || conditionParam.Operator == OperatorType.Greater
                    || conditionParam.Operator == OperatorType.GreaterThanEqual
                    || conditionParam.Operator == OperatorType.Lower
                    || conditionParam.Operator == OperatorType.LowerThanEqual
                    || conditionParam.Operator == OperatorType.In
                    || conditionParam.Operator == OperatorType.NotIn
                    || conditionParam.Operator == OperatorType.InRange
                    || conditionParam.Operator == OperatorType.InRangeDate
                    || conditionParam.Operator == OperatorType.OutRange)
                {
                    return null;
                }
                // For Equal/NotEqual with a null value, every listed field must be able to hold
                // null, meaning a string or a Nullable<T>. One non-nullable field, for example an
                // int, rejects the whole condition. The exists operators skip this check because
                // they ignore the value.
                if (dicFieldType.Any() && conditionParam.Operator != OperatorType.ExistsProp && conditionParam.Operator != OperatorType.NotExistsProp)
                {
                    // The Any() test above always holds when it is reached, because the validation
                    // loop added one entry per split field or returned null. The flag records
                    // whether any listed field cannot hold null, and the loop stops at the first
                    // such field.
                    bool hasNonNullableField = false;
                    foreach (var item in dicFieldType)
                    {
                        // Nullable.GetUnderlyingType returns int for typeof(int?) and null for
                        // typeof(int), so an int? field passes and an int field fails. Any
                        // reference type other than string, such as a class type used for an
                        // object field, also has no underlying type and so counts as unable to
                        // hold null.
                        if (item.Value != typeof(string) && Nullable.GetUnderlyingType(item.Value) == null)
                        {
                            hasNonNullableField = true;
                            break;
                        }
                    }
                    if (hasNonNullableField)
                    {
                        return null;
                    }
                }
            }
            // Single-field and multi-field conditions are validated differently below. Every
            // operator branch then forks on this flag again.
            bool isSingle = fields.Length == 1;

            // fields is the raw split, neither trimmed nor filtered. "Name" gives one entry,
            // "Name,Title" gives two, and "Name;" also gives two, the second one empty. A trailing
            // separator alone therefore sends the condition down the multi-field path, with its
            // different value checks.
            if (isSingle)
            {
                // With one field, a DateTime value is accepted only for a DateTime field, and a
                // DateTime field accepts only a DateTime value, or a RangeDateValue for InRangeDate.
                // This keeps the (DateTime) casts in the comparison branches from failing at run
                // time. A Nullable<DateTime> field type is not equal to typeof(DateTime), so it
                // takes the non-date path.
                if ((type == typeof(DateTime) && !(conditionParam.Value is DateTime || conditionParam.Value is RangeDateValue))
                    || (type != typeof(DateTime) && (conditionParam.Value is DateTime)))
                {
                    return null;
                }
            }
            else
            {
                // With several fields, collection and range values are refused. The per-field
                // loops only know how to OR a scalar value across fields.
                if ((conditionParam.Value?.GetType().GetInterface("ICollection") != null
                    || conditionParam.Value is RangeValue) || (conditionParam.Value is RangeDateValue))
                {
                    // A RangeValue or RangeDateValue with several fields ends here, so InRange,
                    // InRangeDate and OutRange only ever build their ranges for one field.
                    // GetInterface looks the interface up by its plain name, so this test finds
                    // the non-generic System.Collections.ICollection.
                    return null;
                }
            }
            // A null value becomes "", and the string branches below use "" to mean "present but
            // empty". Equal and NotEqual test Value == null first, so null and "" lead to
            // different queries.
            var valueSearch = (conditionParam.Value ?? string.Empty).ToString();
            // Every case returns on all of its paths, so control never moves from one case into
            // the next. The query objects built below, such as NestedQuery, BoolQuery and
            // MatchPhraseQuery, become QueryContainer through NEST's implicit conversions. The
            // same conversions let them sit in List<QueryContainer> clause lists.
            switch (conditionParam.Operator)
            {
                // Equal, single field: a null value means "field missing", "" on a string field
                // means "exists but holds no characters", and anything else is a phrase match.
                // Nested paths wrap the same clause in a NestedQuery so that it is evaluated
                // inside each nested document.
                case OperatorType.Equal:
                    // The single-field form tries three outcomes in a fixed order: a null value
                    // first, then a string field, then every other type. A string field with a
                    // non-null value therefore never reaches the ToString phrase branch, and a
                    // nullable non-string field with a null value never becomes a phrase.
                    if (isSingle)
                    {
                        // Only nullable or string fields reach this point, because of the null
                        // check near the top.
                        if (conditionParam.Value == null)
                        {
                            // Missing-field test: must_not exists. Inside a nested query this
                            // matches parents having at least one nested item without the field.
                            // Parents with no nested items at all do not match.
                            if (IsNestedField(firstField))
                            {
                                // Name is set to the field name on this clause and on most others
                                // in the method. It becomes the query's _name, so Elasticsearch
                                // can list the clause among each hit's matched queries. It does
                                // not change which documents match.
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new BoolQuery()
                                    {
                                        MustNot = new List<QueryContainer>()
                                                {
                                                    new ExistsQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName
                                                    }
                                        }
                                    }
                                };
                            }

                            // Flat form of the missing-field test. An Elasticsearch exists query
                            // does not match a field that is absent, explicitly null or an empty
                            // array, so must_not exists matches documents in any of those three
                            // states.
                            return new BoolQuery()
                            {
                                MustNot = new List<QueryContainer>()
                                    {
                                        new ExistsQuery()
                                        {
                                            Field = defaultFieldName,
                                            Name = defaultFieldName
                                        }
                                    }
                            };
                        }
                        else if (type == typeof(string))
                        {
                            // Empty-string equality: the field must exist, yet a "*" wildcard must
                            // find no term in it. This separates "" from null. With a null value
                            // the method returns earlier, so only a real "" reaches here.
                            if (valueSearch == string.Empty)
                            {
                                // The exists must and the wildcard must_not sit inside one nested
                                // query, so both must hold for the same nested item. A parent
                                // matches when at least one of its items has the field present
                                // with no term in it, whatever its other items hold.
                                if (IsNestedField(firstField))
                                {
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new BoolQuery()
                                        {
                                            Must = new List<QueryContainer>()
                                                {
                                                    new ExistsQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName
                                                    }
                                                },
                                            MustNot = new List<QueryContainer>()
                                                {
                                                    new WildcardQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName,
                                                        Value = "*"
                                                    }
                                                }
                                        }
                                    };
                                }

                                // Flat form of the empty-string test, applied to the document's
                                // own field rather than to nested items. An absent field fails the
                                // must exists clause, so a document lacking the field is not
                                // counted as holding an empty string.
                                return new BoolQuery()
                                {
                                    Must = new List<QueryContainer>()
                                        {
                                            new ExistsQuery()
                                            {
                                                Field = defaultFieldName,
                                                Name = defaultFieldName
                                            }
                                        },
                                    MustNot = new List<QueryContainer>()
                                        {
                                            new WildcardQuery()
                                            {
                                                Field = defaultFieldName,
                                                Name = defaultFieldName,
                                                Value = "*"
                                            }
                                        }
                                };
                            }
                            // Optional companion fields for the same text. Item1 is searched with
                            // the accent-free value, Item2 with the escaped value, and Item3 with
                            // the escaped accent-free value. An empty item is skipped, and a null
                            // result means only the main field is searched.
                            var _fullTextField = GetEscapeTermFullTextField(firstField);

                            // The companion lookup runs once, before the nested test, so the
                            // nested and flat forms below see the same tuple. A null tuple leads
                            // to the plain single-phrase forms. A non-null tuple always puts at
                            // least the main-field phrase into a should list.
                            if (IsNestedField(firstField))
                            {
                                // Slop comes from GetSlop for this field type and the Equal
                                // operator, and lets the phrase's words match up to that many
                                // positions apart. A slop of 0 requires the words to be adjacent
                                // and in order, as in an exact phrase.
                                if (_fullTextField == null)
                                {
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new MatchPhraseQuery()
                                        {
                                            Field = defaultFieldName,
                                            Name = defaultFieldName,
                                            Query = valueSearch,
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        }
                                    };
                                }
                                else
                                {
                                    // Any one of the variants matching is enough (bool should), so
                                    // an accented or unaccented spelling of the same phrase both
                                    // hit.
                                    var alltextShoulds = new List<QueryContainer>();
                                    // The main field always gets the unmodified value as the first
                                    // should entry, and companion entries are appended after it.
                                    // The list therefore holds between one and four phrase
                                    // queries, all using the same slop.
                                    alltextShoulds.Add(new MatchPhraseQuery
                                    {
                                        Field = defaultFieldName,
                                        Name = defaultFieldName,
                                        Query = valueSearch,
                                        Slop = GetSlop(type, conditionParam.Operator)
                                    });
                                    // Alias of the same list; the additions below go into
                                    // alltextShoulds itself.
                                    var allShoulds = alltextShoulds;

                                    // Each companion check is independent. A tuple with only Item2
                                    // set gives two entries, the main phrase and the escaped one.
                                    // A tuple whose three items are all empty leaves the main
                                    // phrase alone inside the should.
                                    if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                    {
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = _fullTextField.Item1,
                                            Name = _fullTextField.Item1,
                                            Query = ESUtils.NonUnicode(valueSearch),
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        });
                                    }
                                    // Item2 gets EscapeTerm applied to the raw value. The main
                                    // field never goes through EscapeTerm, so its phrase text is
                                    // exactly valueSearch.
                                    if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                    {
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = _fullTextField.Item2,
                                            Name = _fullTextField.Item2,
                                            Query = ElasicSearchHelper.EscapeTerm(valueSearch),
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        });
                                    }
                                    // Item3 chains both helpers, with NonUnicode on the inside and
                                    // EscapeTerm on the outside, so escaping is applied to the
                                    // already converted text.
                                    if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                    {
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = _fullTextField.Item3,
                                            Name = _fullTextField.Item3,
                                            Query = ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)),
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        });
                                    }
                                    // The should list is wrapped in the nested query as a whole.
                                    // All variants are therefore tested against the same nested
                                    // item.
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new BoolQuery()
                                        {
                                            Should = allShoulds
                                        }
                                    };
                                }

                            }
                            else
                            {
                                // Non-nested string field: the same variant scheme as above,
                                // without the nested wrapper.
                                if (_fullTextField == null)
                                {
                                    // Match phrase analyzes valueSearch with the field's search
                                    // analyzer, so case folding and punctuation handling follow
                                    // the field mapping. This bare query is returned with no bool
                                    // wrapper.
                                    return new MatchPhraseQuery()
                                    {
                                        Field = defaultFieldName,
                                        Name = defaultFieldName,
                                        Query = valueSearch,
                                        Slop = GetSlop(type, conditionParam.Operator)
                                    };
                                }
                                else
                                {
                                    // Flat counterpart of the nested variant list. It holds the
                                    // same one to four phrase entries in the same order, combined
                                    // in a top-level bool should, so each variant is tested
                                    // against the document's own fields rather than against nested
                                    // items.
                                    var alltextShoulds = new List<QueryContainer>();
                                    alltextShoulds.Add(new MatchPhraseQuery
                                    {
                                        Field = defaultFieldName,
                                        Name = defaultFieldName,
                                        Query = valueSearch,
                                        Slop = GetSlop(type, conditionParam.Operator)
                                    });
                                    var allShoulds = alltextShoulds;

                                    if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                    {
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = _fullTextField.Item1,
                                            Name = _fullTextField.Item1,
                                            Query = ESUtils.NonUnicode(valueSearch),
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        });
                                    }
                                    if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                    {
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = _fullTextField.Item2,
                                            Name = _fullTextField.Item2,
                                            Query = ElasicSearchHelper.EscapeTerm(valueSearch),
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        });
                                    }
                                    if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                    {
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = _fullTextField.Item3,
                                            Name = _fullTextField.Item3,
                                            Query = ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)),
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        });
                                    }
                                    // A bool whose only clauses are should needs at least one of
                                    // them to match. Documents matching the main phrase or any one
                                    // companion phrase are therefore returned.
                                    return new BoolQuery()
                                    {
                                        Should = allShoulds
                                    };
                                }
                            }
                        }
                        else
                        {
                            // Non-string, non-null values are matched as a phrase of their
                            // ToString() text. The result therefore depends on the current
                            // culture's formatting of numbers and similar values.
                            if (IsNestedField(firstField))
                            {
                                // Nested form for non-string values. Equal has no date branch, so
                                // for a DateTime field the phrase text is DateTime.ToString()
                                // under the current culture, not an ISO timestamp. How that text
                                // compares depends on the field mapping.
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new MatchPhraseQuery()
                                    {
                                        Field = defaultFieldName,
                                        Name = defaultFieldName,
                                        Query = valueSearch,
                                        Slop = GetSlop(type, conditionParam.Operator)
                                    }
                                };
                            }
                            // Flat form of the same text match. The phrase text is exactly
                            // valueSearch, so 42 becomes "42" and a bool true becomes "True".
                            return new MatchPhraseQuery()
                            {
                                Field = defaultFieldName,
                                Name = defaultFieldName,
                                Query = valueSearch,
                                Slop = GetSlop(type, conditionParam.Operator)
                            };
                        }
                    }
                    else
                    {
                        // Equal over several fields: a document matches when any one field
                        // satisfies the equality built for it. Null, empty-string and phrase
                        // handling per field mirror the single-field rules above, but use each
                        // field's own name and type.
                        var shoulds = new List<QueryContainer>();
                        // Entries are visited in the order given, so shoulds keeps that order,
                        // though the order does not change which documents match. This loop never
                        // reads type or defaultFieldName; each entry uses its own eType and fName
                        // from the dictionaries.
                        foreach (var field in fields)
                        {
                            // Empty entries from splitting (as in "a,,b") are skipped here, if
                            // they got past the name and type checks at the top.
                            if (string.IsNullOrEmpty(field))
                                continue;
                            // These lookups cannot miss. Every non-empty entry was added during
                            // validation, and empty entries were skipped just above.
                            var eType = dicFieldType[field];
                            var fName = dicFieldName[field];
                            // Value is the same on every pass, so this test gives the same answer
                            // for every entry. Only the field-specific name, type and nested path
                            // change from one pass to the next.
                            if (conditionParam.Value == null)
                            {
                                // With a null value every listed field gets a missing-field
                                // clause. "A,B" with null therefore matches documents lacking A or
                                // lacking B, including those lacking both.
                                if (IsNestedField(field))
                                {
                                    shoulds.Add(new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new BoolQuery()
                                        {
                                            MustNot = new List<QueryContainer>()
                                                {
                                                    new ExistsQuery()
                                                    {
                                                        Field = fName,
                                                        Name = fName
                                                    }
                                                }
                                        }
                                    });
                                }
                                else
                                {
                                    shoulds.Add(new BoolQuery()
                                    {
                                        MustNot = new List<QueryContainer>()
                                            {
                                                new ExistsQuery()
                                                {
                                                    Field = fName,
                                                    Name = fName
                                                }
                                            }
                                    });
                                }
                            }
                            else if (eType == typeof(string))
                            {
                                // The empty-string clause applies only to string-typed entries. An
                                // entry of another type in the same list skips this block and ends
                                // in the last branch, which builds a phrase from the same empty
                                // text.
                                if (valueSearch == string.Empty)
                                {
                                    if (IsNestedField(field))
                                    {
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new BoolQuery()
                                            {
                                                Must = new List<QueryContainer>()
                                                    {
                                                        new ExistsQuery()
                                                        {
                                                            Field = fName,
                                                            Name = fName
                                                        }
                                                    },
                                                MustNot = new List<QueryContainer>()
                                                    {
                                                        new WildcardQuery()
                                                        {
                                                            Field = fName,
                                                            Name = fName,
                                                            Value = "*"
                                                        }
                                                    }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        shoulds.Add(new BoolQuery()
                                        {
                                            Must = new List<QueryContainer>()
                                                {
                                                    new ExistsQuery()
                                                    {
                                                        Field = fName,
                                                        Name = fName
                                                    }
                                                },
                                            MustNot = new List<QueryContainer>()
                                                {
                                                    new WildcardQuery()
                                                    {
                                                        Field = fName,
                                                        Name = fName,
                                                        Value = "*"
                                                    }
                                                }
                                        });
                                    }
                                    // The empty-string clause fully describes this field, so the
                                    // phrase variants are not added for it.
                                    continue;
                                }
                                // Companion fields are resolved per entry, so in "Title,Summary"
                                // one field may add variants while the other adds only its main
                                // phrase.
                                var _fullTextField = GetEscapeTermFullTextField(field);

                                if (IsNestedField(field))
                                {
                                    if (_fullTextField == null)
                                    {
                                        // Without companions, a nested entry contributes its
                                        // single phrase inside its own NestedQuery. Two listed
                                        // fields on the same nested path each get a separate
                                        // wrapper, so their phrases may be satisfied by different
                                        // nested items.
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new MatchPhraseQuery()
                                            {
                                                Field = fName,
                                                Name = fName,
                                                Query = valueSearch,
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // Variant list for one nested entry: up to four phrase
                                        // queries, all using this entry's eType for the slop. They
                                        // are gathered under one nested should, so any variant
                                        // matching on any single item of this path satisfies the
                                        // entry.
                                        var alltextShoulds = new List<QueryContainer>();
                                        alltextShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = fName,
                                            Name = fName,
                                            Query = valueSearch,
                                            Slop = GetSlop(eType, conditionParam.Operator)
                                        });
                                        var allShoulds = alltextShoulds;

                                        if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item1,
                                                Name = _fullTextField.Item1,
                                                Query = ESUtils.NonUnicode(valueSearch),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item2,
                                                Name = _fullTextField.Item2,
                                                Query = ElasicSearchHelper.EscapeTerm(valueSearch),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item3,
                                                Name = _fullTextField.Item3,
                                                Query = ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }
                                        // The nested wrapper goes into the outer shoulds as one
                                        // entry. A field with four variants therefore still counts
                                        // as a single alternative among the listed fields.
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new BoolQuery()
                                            {
                                                Should = allShoulds
                                            }
                                        });
                                    }
                                }
                                else
                                {
                                    // Even a lone phrase is wrapped in a bool should, to keep the
                                    // same nesting shape as the variant case.
                                    if (_fullTextField == null)
                                    {
                                        shoulds.Add(new BoolQuery()
                                        {
                                            Should = new List<QueryContainer>
                                            {
                                                new MatchPhraseQuery
                                                {
                                                    Field = fName,
                                                    Name = fName,
                                                    Query = valueSearch,
                                                    Slop = GetSlop(eType, conditionParam.Operator)
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // Flat variant list for this entry, built as in the
                                        // single-field case but using fName and eType. It is then
                                        // added to the outer list inside its own bool should.
                                        var alltextShoulds = new List<QueryContainer>();
                                        alltextShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = fName,
                                            Name = fName,
                                            Query = valueSearch,
                                            Slop = GetSlop(eType, conditionParam.Operator)
                                        });
                                        var allShoulds = alltextShoulds;

                                        if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item1,
                                                Name = _fullTextField.Item1,
                                                Query = ESUtils.NonUnicode(valueSearch),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item2,
                                                Name = _fullTextField.Item2,
                                                Query = ElasicSearchHelper.EscapeTerm(valueSearch),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item3,
                                                Name = _fullTextField.Item3,
                                                Query = ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }
                                        shoulds.Add(new BoolQuery()
                                        {
                                            Should = allShoulds
                                        });
                                    }
                                }
                            }
                            else
                            {
                                // Non-string entries add a phrase of valueSearch with no companion
                                // lookup; GetEscapeTermFullTextField is called only for
                                // string-typed entries.
                                if (IsNestedField(field))
                                {
                                    shoulds.Add(new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new MatchPhraseQuery()
                                        {
                                            Field = fName,
                                            Name = fName,
                                            Query = valueSearch,
                                            Slop = GetSlop(eType, conditionParam.Operator)
                                        }
                                    });
                                }
                                else
                                {
                                    shoulds.Add(new MatchPhraseQuery()
                                    {
                                        Field = fName,
                                        Name = fName,
                                        Query = valueSearch,
                                        Slop = GetSlop(eType, conditionParam.Operator)
                                    });
                                }
                            }
                        }

                        // With several fields the outer should has no must siblings, so at least
                        // one per-field clause has to match.
                        return new BoolQuery()
                        {
                            Should = shoulds
                        };
                    }
                // NotEqual, single field: a null value becomes "field exists", "" becomes "field
                // has some term", and other values are excluded with must_not phrase clauses.
                case OperatorType.NotEqual:
                    if (isSingle)
                    {
                        // Under NotEqual a null value means "the field has a value". Documents
                        // where the field is absent, explicitly null or an empty array are left
                        // out.
                        if (conditionParam.Value == null)
                        {
                            // "Not null" on a nested field: some nested item must carry the field.
                            if (IsNestedField(firstField))
                            {
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new BoolQuery()
                                    {
                                        Must = new List<QueryContainer>()
                                                {
                                                    new ExistsQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName
                                                    }
                                                }
                                    }
                                };
                            }

                            // Flat presence test on the document's own field. A bool holding one
                            // must exists clause matches the same documents as a bare exists
                            // query.
                            return new BoolQuery()
                            {
                                Must = new List<QueryContainer>()
                                    {
                                        new ExistsQuery()
                                        {
                                            Field = defaultFieldName,
                                            Name = defaultFieldName
                                        }
                                    }
                            };
                        }
                        else if (type == typeof(string))
                        {
                            // "Not empty" is expressed as a "*" wildcard that must match some
                            // term. A document whose field is missing does not match this clause.
                            if (valueSearch == string.Empty)
                            {
                                // Nested "not empty" test. The wildcard sits inside the nested
                                // query, so a parent passes when at least one nested item has some
                                // indexed term in the field, even if its other items are empty.
                                if (IsNestedField(firstField))
                                {
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new BoolQuery()
                                        {
                                            Must = new List<QueryContainer>()
                                                {
                                                    new WildcardQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName,
                                                        Value = "*"
                                                    }
                                                }
                                        }
                                    };
                                }

                                return new BoolQuery()
                                {
                                    Must = new List<QueryContainer>()
                                        {
                                            new WildcardQuery()
                                            {
                                                Field = defaultFieldName,
                                                Name = defaultFieldName,
                                                Value = "*"
                                            }
                                        }
                                };
                            }

                            // Companion fields are resolved once for the first entry. Every
                            // non-empty item adds one more phrase that excludes the document when
                            // it matches.
                            var _fullTextField = GetEscapeTermFullTextField(firstField);

                            if (IsNestedField(firstField))
                            {
                                if (_fullTextField == null)
                                {
                                    // The must_not sits outside the nested query. A parent is
                                    // excluded when any of its nested items matches the phrase,
                                    // not only when all of them do.
                                    return new BoolQuery()
                                    {
                                        MustNot = new List<QueryContainer>()
                                    {
                                        new NestedQuery()
                                        {
                                            Path = GetNestedPath(firstField),
                                            Query = new MatchPhraseQuery()
                                            {
                                                Field = defaultFieldName,
                                                Name = defaultFieldName,
                                                Query = valueSearch,
                                                 Slop = GetSlop(type, conditionParam.Operator)
                                            }
                                        }
                                    }
                                    };
                                }

                                // Any variant matching is enough to exclude the document. All
                                // variants go into must_not, so none of them may match.
                                var allShoulds = new List<QueryContainer>();
                                // For a tuple with Item1 and Item3 set and Item2 empty, the list
                                // ends with three phrases in this order: main, accent-free, and
                                // escaped accent-free.
                                allShoulds.Add(new MatchPhraseQuery
                                {
                                    Field = defaultFieldName,
                                    Name = defaultFieldName,
                                    Query = valueSearch,
                                    Slop = GetSlop(type, conditionParam.Operator)
                                });

                                if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                {
                                    allShoulds.Add(new MatchPhraseQuery
                                    {
                                        Field = _fullTextField.Item1,
                                        Name = _fullTextField.Item1,
                                        Query = ESUtils.NonUnicode(valueSearch),
                                        Slop = GetSlop(type, conditionParam.Operator)
                                    });
                                }
                                if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                {
                                    allShoulds.Add(new MatchPhraseQuery
                                    {
                                        Field = _fullTextField.Item2,
                                        Name = _fullTextField.Item2,
                                        Query = ElasicSearchHelper.EscapeTerm(valueSearch),
                                        Slop = GetSlop(type, conditionParam.Operator)
                                    });
                                }
                                if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                {
                                    allShoulds.Add(new MatchPhraseQuery
                                    {
                                        Field = _fullTextField.Item3,
                                        Name = _fullTextField.Item3,
                                        Query = ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)),
                                        Slop = GetSlop(type, conditionParam.Operator)
                                    });
                                }
                                // As in the no-variant case above, must_not sits outside the
                                // nested query: a parent is excluded when any item matches a variant.
                                return new BoolQuery()
                                {
                                    MustNot = new List<QueryContainer>()
                                    {
                                        new NestedQuery
                                        {
                                            Path = GetNestedPath(firstField),
                                            Query = new BoolQuery()
                                            {
                                                Should = allShoulds
                                            }
                                        }
                                    }
                                };

                            }
                            else
                            {
                                if (_fullTextField == null)
                                {
                                    // Parents whose field is missing also pass, because a missing
                                    // field cannot match the phrase.
                                    return new BoolQuery()
                                    {
                                        MustNot = new List<QueryContainer>()
                                    {
                                        new MatchPhraseQuery()
                                        {
                                            Field = defaultFieldName,
                                            Name = defaultFieldName,
                                            Query = valueSearch,
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        }
                                    }
                                    };
                                }
                                else
                                {
                                    // Here the variant list is the must_not itself, with no should
                                    // or nested layer in between. With four variants, a document
                                    // must match none of the four phrases to pass.
                                    var allShoulds = new List<QueryContainer>();
                                    allShoulds.Add(new MatchPhraseQuery
                                    {
                                        Field = defaultFieldName,
                                        Name = defaultFieldName,
                                        Query = valueSearch,
                                        Slop = GetSlop(type, conditionParam.Operator)
                                    });

                                    if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                    {
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = _fullTextField.Item1,
                                            Name = _fullTextField.Item1,
                                            Query = ESUtils.NonUnicode(valueSearch),
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        });
                                    }
                                    if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                    {
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = _fullTextField.Item2,
                                            Name = _fullTextField.Item2,
                                            Query = ElasicSearchHelper.EscapeTerm(valueSearch),
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        });
                                    }
                                    if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                    {
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = _fullTextField.Item3,
                                            Name = _fullTextField.Item3,
                                            Query = ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)),
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        });
                                    }
                                    return new BoolQuery()
                                    {
                                        MustNot = allShoulds
                                    };
                                }
                            }
                        }
                        else
                        {
                            // Non-string values are excluded by their ToString() phrase, with the
                            // same nested placement as the no-variant string case.
                            if (IsNestedField(firstField))
                            {
                                return new BoolQuery()
                                {
                                    MustNot = new List<QueryContainer>()
                                {
                                    new NestedQuery()
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new MatchPhraseQuery()
                                        {
                                            Field = defaultFieldName,
                                            Name = defaultFieldName,
                                            Query = valueSearch,
                                            Slop = GetSlop(type, conditionParam.Operator)
                                        }
                                    }
                                }
                                };
                            }

                            // Flat non-string exclusion. For an int field and the value 5,
                            // documents whose field matches the phrase "5" are removed, and
                            // documents lacking the field are kept.
                            return new BoolQuery()
                            {
                                MustNot = new List<QueryContainer>()
                            {
                                new MatchPhraseQuery()
                                {
                                    Field = defaultFieldName,
                                    Name = defaultFieldName,
                                    Query = valueSearch,
                                    Slop = GetSlop(type, conditionParam.Operator)
                                }
                            }
                            };
                        }
                    }
                    else
                    {
                        // NotEqual over several fields builds one clause per field and ORs them,
                        // so the document passes when any listed field passes its own clause.
                        var shoulds = new List<QueryContainer>();
                        foreach (var field in fields)
                        {
                            if (string.IsNullOrEmpty(field))
                                continue;
                            // Throughout this loop, eType and fName take the place of type and
                            // defaultFieldName, so the first field gets no special treatment. Each
                            // entry's clause describes that one field passing.
                            var eType = dicFieldType[field];
                            var fName = dicFieldName[field];
                            // A null value turns every entry into a presence test. "A,B" with null
                            // therefore matches documents that have A or have B.
                            if (conditionParam.Value == null)
                            {
                                if (IsNestedField(field))
                                {
                                    shoulds.Add(new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new BoolQuery()
                                        {
                                            Must = new List<QueryContainer>()
                                                {
                                                    new ExistsQuery()
                                                    {
                                                        Field = fName,
                                                        Name = fName
                                                    }
                                                }
                                        }
                                    });
                                }
                                else
                                {
                                    shoulds.Add(new BoolQuery()
                                    {
                                        Must = new List<QueryContainer>()
                                            {
                                                new ExistsQuery()
                                                {
                                                    Field = fName,
                                                    Name = fName
                                                }
                                            }
                                    });
                                }
                            }
                            else if (eType == typeof(string))
                            {
                                // With "", each string entry adds a "has some term" wildcard. The
                                // continue then skips the phrase exclusion built further down for
                                // this entry.
                                if (valueSearch == string.Empty)
                                {
                                    // In the nested form the wildcard must hold on at least one
                                    // nested item of this entry's own path.
                                    if (IsNestedField(field))
                                    {
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new BoolQuery()
                                            {
                                                Must = new List<QueryContainer>()
                                                    {
                                                        new WildcardQuery()
                                                        {
                                                            Field = fName,
                                                            Name = fName,
                                                            Value = "*"
                                                        }
                                                    }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        shoulds.Add(new BoolQuery()
                                        {
                                            Must = new List<QueryContainer>()
                                                {
                                                    new WildcardQuery()
                                                    {
                                                        Field = fName,
                                                        Name = fName,
                                                        Value = "*"
                                                    }
                                                }
                                        });
                                    }
                                    continue;
                                }

                                var _fullTextField = GetEscapeTermFullTextField(field);

                                if (IsNestedField(field))
                                {
                                    if (_fullTextField == null)
                                    {
                                        // Nested entry without companions: a bool whose must_not
                                        // holds the nested phrase. The field passes when no nested
                                        // item matches the phrase, which includes a parent with no
                                        // nested items at all.
                                        shoulds.Add(new BoolQuery()
                                        {
                                            MustNot = new List<QueryContainer>()
                                            {
                                                new NestedQuery()
                                                {
                                                    Path = GetNestedPath(field),
                                                    Query = new MatchPhraseQuery()
                                                    {
                                                        Field = fName,
                                                        Name = fName,
                                                        Query = valueSearch,
                                                        Slop = GetSlop(eType, conditionParam.Operator)
                                                    }
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // The variant list is built in the usual order: the main
                                        // phrase first, then Item1, Item2 and Item3 when each is
                                        // non-empty. Every entry uses this field's eType for the
                                        // slop.
                                        var allShoulds = new List<QueryContainer>();
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = fName,
                                            Name = fName,
                                            Query = valueSearch,
                                            Slop = GetSlop(eType, conditionParam.Operator)
                                        });

                                        if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item1,
                                                Name = _fullTextField.Item1,
                                                Query = ESUtils.NonUnicode(valueSearch),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item2,
                                                Name = _fullTextField.Item2,
                                                Query = ElasicSearchHelper.EscapeTerm(valueSearch),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item3,
                                                Name = _fullTextField.Item3,
                                                Query = ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }

                                        // Here must_not sits inside the nested query, so the entry
                                        // passes when some nested item matches none of the
                                        // variants. A parent with no nested items gives the nested
                                        // query nothing to match and fails this entry.
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new BoolQuery()
                                            {
                                                MustNot = allShoulds
                                            }
                                        });
                                    }
                                }
                                else
                                {
                                    // Each phrase clause sits under must_not, as in the nested case and
                                    // the single-field NotEqual.
                                    if (_fullTextField == null)
                                    {
                                        shoulds.Add(new BoolQuery()
                                        {
                                            MustNot = new List<QueryContainer>
                                            {
                                                new MatchPhraseQuery
                                                {
                                                    Field = fName,
                                                    Name = fName,
                                                    Query = valueSearch,
                                                    Slop = GetSlop(eType, conditionParam.Operator)
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // Flat entry with companions: every variant becomes a
                                        // must_not clause of this entry's bool, so the entry
                                        // passes only when none of its variant phrases match.
                                        var allShoulds = new List<QueryContainer>();
                                        allShoulds.Add(new MatchPhraseQuery
                                        {
                                            Field = fName,
                                            Name = fName,
                                            Query = valueSearch,
                                            Slop = GetSlop(eType, conditionParam.Operator)
                                        });

                                        if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item1,
                                                Name = _fullTextField.Item1,
                                                Query = ESUtils.NonUnicode(valueSearch),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item2,
                                                Name = _fullTextField.Item2,
                                                Query = ElasicSearchHelper.EscapeTerm(valueSearch),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                        {
                                            allShoulds.Add(new MatchPhraseQuery
                                            {
                                                Field = _fullTextField.Item3,
                                                Name = _fullTextField.Item3,
                                                Query = ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)),
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            });
                                        }

                                        shoulds.Add(new BoolQuery()
                                        {
                                            MustNot = allShoulds
                                        });
                                    }
                                }
                            }
                            else
                            {
                                if (IsNestedField(field))
                                {
                                    // Non-string nested entry: must_not wraps the nested query, so
                                    // one nested item matching the phrase is enough to fail this
                                    // entry.
                                    shoulds.Add(new BoolQuery()
                                    {
                                        MustNot = new List<QueryContainer>
                                    {
                                        new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new MatchPhraseQuery()
                                            {
                                                Field = fName,
                                                Name = fName,
                                                Query = valueSearch,
                                                Slop = GetSlop(eType, conditionParam.Operator)
                                            }
                                        }
                                    }
                                    });
                                }
                                else
                                {
                                    // Flat non-string entry: the field passes when its phrase does
                                    // not match, which includes documents that lack the field.
                                    shoulds.Add(new BoolQuery()
                                    {
                                        MustNot = new List<QueryContainer>
                                    {
                                        new MatchPhraseQuery
                                        {
                                            Field = fName,
                                            Name = fName,
                                            Query = valueSearch,
                                            Slop = GetSlop(eType, conditionParam.Operator)
                                        }
                                    }
                                    });
                                }
                            }
                        }

                        // The outer OR accepts the document as soon as any one per-field clause
                        // holds.
                        return new BoolQuery()
                        {
                            Should = shoulds
                        };
                    }
                // StartWith, EndWith and Contain all build query_string queries. They differ only
                // in the mode number passed to BuildQueryStringWithPrefixSuffix: 1 for StartWith,
                // 2 for EndWith and 3 for Contain. The value was rejected earlier if it was null,
                // but it may still be "".
                case OperatorType.StartWith:
                    // StartWith has no null or empty-string sub-branch. A null value was rejected
                    // at the top, but an empty valueSearch still goes through
                    // BuildQueryStringWithPrefixSuffix with mode 1 like any other text.
                    if (isSingle)
                    {
                        // Only string fields look up companion fields. A non-string field passes
                        // its raw text to the helper and gets a single query_string.
                        if (type == typeof(string))
                        {
                            // Companion fields get the same text forms as in Equal, each formatted
                            // with the same mode: the accent-free, escaped, and escaped
                            // accent-free text.
                            var _fullTextField = GetEscapeTermFullTextField(firstField);

                            if (IsNestedField(firstField))
                            {
                                if (_fullTextField == null)
                                {
                                    // DefaultField sets the field that terms in the built query
                                    // text search when they name no field themselves. The nested
                                    // wrapper makes that search run inside each nested item.
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new QueryStringQuery
                                        {
                                            DefaultField = defaultFieldName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                        }
                                    };
                                }
                                // Reached only when companion fields exist, because the null case
                                // returned above.
                                var allShoulds = new List<QueryContainer>();
                                // Unlike the Equal branches, these query_string entries carry no
                                // Name, so they are not tagged for matched-query reporting.
                                allShoulds.Add(new QueryStringQuery
                                {
                                    DefaultField = defaultFieldName,
                                    Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                });

                                if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item1,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 1)
                                    });
                                }
                                // Item2 escapes the raw value before formatting. The main field's
                                // text gets no EscapeTerm call, so it reaches
                                // BuildQueryStringWithPrefixSuffix exactly as supplied.
                                if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item2,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 1)
                                    });
                                }
                                // For Item3 the order is NonUnicode, then EscapeTerm, then
                                // BuildQueryStringWithPrefixSuffix. The helper always formats the
                                // transformed text for companion fields, never the raw one.
                                if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item3,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 1)
                                    });
                                }
                                // The nested should matches a parent when any single item matches
                                // any one of the one to four query strings.
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new BoolQuery()
                                    {
                                        Should = allShoulds
                                    }
                                };

                            }
                            else
                            {
                                if (_fullTextField == null)
                                {
                                    return new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                    };
                                }
                                else
                                {
                                    // Flat variant form: the same entries as the nested form,
                                    // combined in a top-level bool should on the document's own
                                    // fields.
                                    var allShoulds = new List<QueryContainer>();
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                    });

                                    if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                    {
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = _fullTextField.Item1,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 1)
                                        });
                                    }
                                    if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                    {
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = _fullTextField.Item2,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 1)
                                        });
                                    }
                                    if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                    {
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = _fullTextField.Item3,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 1)
                                        });
                                    }
                                    return new BoolQuery()
                                    {
                                        Should = allShoulds
                                    };
                                }
                            }
                        }
                        else
                        {
                            // Non-string fields use the raw ToString() text in query_string.
                            // Characters that query_string treats as syntax reach the engine as
                            // given, unless the helper handles them.
                            if (IsNestedField(firstField))
                            {
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                    }
                                };
                            }
                            return new QueryStringQuery
                            {
                                DefaultField = defaultFieldName,
                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                            };
                        }
                    }
                    else
                    {
                        // One clause per listed field, ORed together.
                        var shoulds = new List<QueryContainer>();
                        // Unlike the Greater, GreaterThanEqual, Lower and LowerThanEqual loops,
                        // this loop skips empty entries before looking them up.
                        foreach (var field in fields)
                        {
                            if (string.IsNullOrEmpty(field))
                                continue;
                            var fName = dicFieldName[field];
                            var eType = dicFieldType[field];

                            // Each entry forks on its own eType, so "Title,Year" can send Title
                            // through the companion logic while Year goes straight to one
                            // query_string.
                            if (eType == typeof(string))
                            {
                                // Each listed string field is searched beside its own companion fields.
                                var _fullTextField = GetEscapeTermFullTextField(field);

                                if (IsNestedField(field))
                                {
                                    if (_fullTextField == null)
                                    {
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new QueryStringQuery
                                            {
                                                DefaultField = fName,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // Nested entry with companions: all mode-1 variants go
                                        // under one nested should for this entry's path.
                                        var allShoulds = new List<QueryContainer>();
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = fName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                        });

                                        if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item1,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 1)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item2,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 1)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item3,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 1)
                                            });
                                        }
                                        // The variants for one nested entry share one nested
                                        // wrapper, added as a single alternative. A second entry
                                        // on the same path gets its own wrapper.
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new BoolQuery()
                                            {
                                                Should = allShoulds
                                            }
                                        });
                                    }
                                }
                                else
                                {
                                    // A lone query_string is wrapped in a bool should, to keep the
                                    // same shape as the multi-variant case.
                                    if (_fullTextField == null)
                                    {
                                        shoulds.Add(new BoolQuery()
                                        {
                                            Should = new List<QueryContainer>
                                            {
                                                new QueryStringQuery
                                                {
                                                    DefaultField = fName,
                                                    Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        var allShoulds = new List<QueryContainer>();
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = fName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                        });

                                        if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item1,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 1)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item2,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 1)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item3,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 1)
                                            });
                                        }
                                        shoulds.Add(new BoolQuery()
                                        {
                                            Should = allShoulds
                                        });
                                    }
                                }
                            }
                            else
                            {
                                if (IsNestedField(field))
                                {
                                    shoulds.Add(new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryStringQuery
                                        {
                                            DefaultField = fName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                        }
                                    });
                                }
                                else
                                {
                                    // Flat non-string entries are added bare, so the outer should
                                    // mixes bare and bool-wrapped entries. A bool holding a single
                                    // should clause matches the same documents as that clause on
                                    // its own.
                                    shoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = fName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 1)
                                    });
                                }
                            }
                        }

                        // The outer should accepts a document when any one entry's mode-1 clause
                        // matches.
                        return new BoolQuery()
                        {
                            Should = shoulds
                        };
                    }
                // The same structure as StartWith, with mode 2.
                case OperatorType.EndWith:
                    // EndWith writes out its own nested, flat, companion and multi-field branches
                    // instead of sharing StartWith's. A change to one of the three text operators
                    // has to be made in each copy to keep them alike.
                    if (isSingle)
                    {
                        if (type == typeof(string))
                        {
                            var _fullTextField = GetEscapeTermFullTextField(firstField);

                            if (IsNestedField(firstField))
                            {
                                if (_fullTextField == null)
                                {
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new QueryStringQuery
                                        {
                                            DefaultField = defaultFieldName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2)
                                        }
                                    };
                                }
                                // Reached only when companion fields exist, since the no-companion
                                // case returned above. Mode 2 is passed for the main field and for
                                // every variant.
                                var allShoulds = new List<QueryContainer>();
                                allShoulds.Add(new QueryStringQuery
                                {
                                    DefaultField = defaultFieldName,
                                    Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2)
                                });

                                if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item1,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 2)
                                    });
                                }
                                if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item2,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 2)
                                    });
                                }
                                // For Item3 the text passes through NonUnicode, then EscapeTerm,
                                // and is then formatted with mode 2.
                                if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item3,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 2)
                                    });
                                }
                                // One nested item must match at least one of the mode-2 texts for
                                // the parent to match.
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new BoolQuery()
                                    {
                                        Should = allShoulds
                                    }
                                };

                            }
                            else
                            {
                                if (_fullTextField == null)
                                {
                                    return new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2),
                                    };
                                }
                                else
                                {
                                    // Flat variant form for EndWith: the main text first, then the
                                    // companion texts, each formatted with mode 2 and combined in
                                    // a bool should.
                                    var allShoulds = new List<QueryContainer>();
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2),
                                    });

                                    if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                    {
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = _fullTextField.Item1,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 2)
                                        });
                                    }
                                    if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                    {
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = _fullTextField.Item2,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 2)
                                        });
                                    }
                                    if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                    {
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = _fullTextField.Item3,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 2)
                                        });
                                    }
                                    return new BoolQuery()
                                    {
                                        Should = allShoulds
                                    };
                                }
                            }
                        }
                        else
                        {
                            // Non-string fields take the raw ToString() text formatted with mode
                            // 2, placed in a nested query or not in the same way as in StartWith's
                            // non-string case.
                            if (IsNestedField(firstField))
                            {
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2)
                                    }
                                };
                            }
                            return new QueryStringQuery
                            {
                                DefaultField = defaultFieldName,
                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2)
                            };
                        }
                    }
                    else
                    {
                        var shoulds = new List<QueryContainer>();
                        // One clause per non-empty entry, ORed in a bool should. Every clause,
                        // including each companion variant, passes mode 2.
                        foreach (var field in fields)
                        {
                            if (string.IsNullOrEmpty(field))
                                continue;
                            var fName = dicFieldName[field];
                            var eType = dicFieldType[field];
                            if (eType == typeof(string))
                            {
                                // As with StartWith, each field's own companion fields.
                                var _fullTextField = GetEscapeTermFullTextField(field);

                                if (IsNestedField(field))
                                {
                                    if (_fullTextField == null)
                                    {
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new QueryStringQuery
                                            {
                                                DefaultField = fName,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2)
                                            }
                                        });
                                    }
                                    else
                                    {
                                        var allShoulds = new List<QueryContainer>();
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = fName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2)
                                        });

                                        if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item1,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 2)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item2,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 2)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item3,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 2)
                                            });
                                        }
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new BoolQuery()
                                            {
                                                Should = allShoulds
                                            }
                                        });
                                    }
                                }
                                else
                                {
                                    // A lone mode-2 query_string on a flat string entry is wrapped
                                    // in a bool should, giving it the same shape as the variant
                                    // case below.
                                    if (_fullTextField == null)
                                    {
                                        shoulds.Add(new BoolQuery()
                                        {
                                            Should = new List<QueryContainer>
                                            {
                                                new QueryStringQuery
                                                {
                                                    DefaultField = fName,
                                                    Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2),
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        var allShoulds = new List<QueryContainer>();
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = fName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2),
                                        });

                                        if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item1,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 2)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item2,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 2)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item3,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 2)
                                            });
                                        }
                                        shoulds.Add(new BoolQuery()
                                        {
                                            Should = allShoulds
                                        });
                                    }
                                }
                            }
                            else
                            {
                                // Non-string entries get no companion lookup and, when flat, no
                                // bool wrapper.
                                if (IsNestedField(field))
                                {
                                    shoulds.Add(new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryStringQuery
                                        {
                                            DefaultField = fName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2)
                                        }
                                    });
                                }
                                else
                                {
                                    shoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = fName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 2)
                                    });
                                }
                            }
                        }

                        // As in StartWith, any one entry's clause is enough for the document to
                        // match.
                        return new BoolQuery()
                        {
                            Should = shoulds
                        };
                    }
                // The same structure as StartWith, with mode 3.
                case OperatorType.Contain:
                    // Contain uses mode 3 and repeats the StartWith layout. Null values were
                    // rejected at the top but empty text is not, and the string, companion, nested
                    // and multi-field forks come in the same order.
                    if (isSingle)
                    {
                        if (type == typeof(string))
                        {
                            var _fullTextField = GetEscapeTermFullTextField(firstField);

                            if (IsNestedField(firstField))
                            {
                                if (_fullTextField == null)
                                {
                                    // Nested field without companions: a single mode-3
                                    // query_string inside the nested path.
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new QueryStringQuery
                                        {
                                            DefaultField = defaultFieldName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                                        }
                                    };
                                }
                                var allShoulds = new List<QueryContainer>();
                                allShoulds.Add(new QueryStringQuery
                                {
                                    DefaultField = defaultFieldName,
                                    Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                                });

                                if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item1,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 3)
                                    });
                                }
                                if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item2,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 3)
                                    });
                                }
                                if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item3,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 3)
                                    });
                                }
                                // All mode-3 variants share one nested wrapper, so one nested item
                                // must match at least one of them.
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new BoolQuery()
                                    {
                                        Should = allShoulds
                                    }
                                };
                            }
                            else
                            {
                                if (_fullTextField == null)
                                {
                                    return new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3),
                                    };
                                }
                                // Reached only when companion fields exist; the null case returned
                                // above.
                                var allShoulds = new List<QueryContainer>();
                                allShoulds.Add(new QueryStringQuery
                                {
                                    DefaultField = defaultFieldName,
                                    Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                                });
                                if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item1,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 3)
                                    });
                                }
                                if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item2,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 3)
                                    });
                                }
                                if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                {
                                    allShoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = _fullTextField.Item3,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 3)
                                    });
                                }
                                // A document matches when the main text or any one companion text
                                // is found under mode 3.
                                return new BoolQuery()
                                {
                                    Should = allShoulds
                                };
                            }
                        }
                        else
                        {
                            // Non-string single field: the raw ToString() text with mode 3, in a
                            // nested query or flat.
                            if (IsNestedField(firstField))
                            {
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                                    }
                                };
                            }
                            return new QueryStringQuery
                            {
                                DefaultField = defaultFieldName,
                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                            };
                        }
                    }
                    else
                    {
                        var shoulds = new List<QueryContainer>();
                        // As in the other text operators, empty entries are skipped and each entry
                        // forks on its own eType.
                        foreach (var field in fields)
                        {
                            if (string.IsNullOrEmpty(field))
                                continue;
                            var fName = dicFieldName[field];
                            var eType = dicFieldType[field];
                            if (eType == typeof(string))
                            {
                                // As with StartWith, each field's own companion fields.
                                var _fullTextField = GetEscapeTermFullTextField(field);

                                if (IsNestedField(field))
                                {
                                    if (_fullTextField == null)
                                    {
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new QueryStringQuery
                                            {
                                                DefaultField = fName,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                                            }
                                        });
                                    }
                                    else
                                    {
                                        var allShoulds = new List<QueryContainer>();
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = fName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                                        });

                                        if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item1,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 3)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item2,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 3)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item3,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 3)
                                            });
                                        }
                                        shoulds.Add(new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new BoolQuery()
                                            {
                                                Should = allShoulds
                                            }
                                        });
                                    }
                                }
                                else
                                {
                                    if (_fullTextField == null)
                                    {
                                        shoulds.Add(new BoolQuery()
                                        {
                                            Should = new List<QueryContainer>
                                            {
                                                new QueryStringQuery
                                                {
                                                    DefaultField = fName,
                                                    Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3),
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        var allShoulds = new List<QueryContainer>();
                                        allShoulds.Add(new QueryStringQuery
                                        {
                                            DefaultField = fName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3),
                                        });
                                        if (!string.IsNullOrEmpty(_fullTextField.Item1))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item1,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ESUtils.NonUnicode(valueSearch), 3)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item2))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item2,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(valueSearch), 3)
                                            });
                                        }
                                        if (!string.IsNullOrEmpty(_fullTextField.Item3))
                                        {
                                            allShoulds.Add(new QueryStringQuery
                                            {
                                                DefaultField = _fullTextField.Item3,
                                                Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(ElasicSearchHelper.EscapeTerm(ESUtils.NonUnicode(valueSearch)), 3)
                                            });
                                        }
                                        shoulds.Add(new BoolQuery()
                                        {
                                            Should = allShoulds
                                        });
                                    }
                                }

                            }
                            else
                            {
                                if (IsNestedField(field))
                                {
                                    shoulds.Add(new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryStringQuery
                                        {
                                            DefaultField = fName,
                                            Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                                        }
                                    });
                                }
                                else
                                {
                                    shoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = fName,
                                        Query = ElasicSearchHelper.BuildQueryStringWithPrefixSuffix(valueSearch, 3)
                                    });
                                }
                            }
                        }

                        // The outer should accepts a document when any one entry's mode-3 clause
                        // matches.
                        return new BoolQuery()
                        {
                            Should = shoulds
                        };
                    }
                // Greater, single field: DateTime fields get a date range anchored at the given
                // instant. Every other type is sent to a date range with the raw text as the
                // bound, and the engine interprets that text against the field's mapping.
                case OperatorType.Greater:
                    // A Nullable<DateTime> field takes the text branch here, since its type is not
                    // typeof(DateTime). The top-level check rejects a DateTime value for such a
                    // field, so only a non-DateTime value, such as date text, reaches that branch.
                    if (isSingle)
                    {
                        if (type == typeof(DateTime))
                        {
                            if (IsNestedField(firstField))
                            {
                                // The cast cannot fail here, because the type/value check near the
                                // top only allows a DateTime value with a DateTime field.
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryContainerDescriptor<T>().DateRange(x => x.Field(defaultFieldName)
                                .GreaterThan(DateMath.Anchored((DateTime)conditionParam.Value)))
                                };
                            }

                            // DateMath.Anchored sends the bound as that fixed instant, with no
                            // date-math expression added. Greater is exclusive, so a document
                            // stamped exactly at the given instant does not match.
                            return new QueryContainerDescriptor<T>().DateRange(x => x.Field(defaultFieldName)
                                  .GreaterThan(DateMath.Anchored((DateTime)conditionParam.Value)));
                        }
                        else
                        {
                            // For a long field and the value 10, the clause sent is a range with
                            // gt "10". The text is passed through without parsing, so this branch
                            // never returns null for a badly formed value.
                            if (IsNestedField(firstField))
                            {
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryContainerDescriptor<T>().DateRange(x =>
                                  x.Field(defaultFieldName).GreaterThan(valueSearch))
                                };
                            }

                            return new QueryContainerDescriptor<T>().DateRange(x =>
                                x.Field(defaultFieldName).GreaterThan(valueSearch));
                        };
                    }
                    else
                    {
                        // Several fields: the date check ran only for single fields, so a
                        // DateTime field takes the DateTime branch below only for a DateTime
                        // value; any other value is sent as its text, as for other types.
                        var shoulds = new List<QueryContainer>();
                        foreach (var field in fields)
                        {
                            // No empty-entry skip in this loop; every split entry is looked up
                            // directly in the dictionaries.
                            var fName = dicFieldName[field];
                            var eType = dicFieldType[field];
                            if (eType == typeof(DateTime) && conditionParam.Value is DateTime)
                            {
                                // The conditional chooses the nested or flat form for each entry;
                                // both forms hold the same anchored, exclusive bound.
                                shoulds.Add(IsNestedField(field) ? new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryContainerDescriptor<T>().DateRange(x => x
                                            .Field(fName)
                                            .GreaterThan(DateMath.Anchored((DateTime)conditionParam.Value)))
                                    }
                                    : new QueryContainerDescriptor<T>().DateRange(x =>
                                        x.Field(fName).GreaterThan(DateMath.Anchored((DateTime) conditionParam.Value))));
                            }
                            else
                            {
                                // Every non-date entry, and every DateTime entry paired with a
                                // non-DateTime value, gets a text bound without parsing, so no
                                // entry is ever dropped from this loop.
                                shoulds.Add(IsNestedField(field) ? new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryContainerDescriptor<T>().DateRange(x => x
                                            .Field(fName).GreaterThan(valueSearch))
                                    }
                                    : new QueryContainerDescriptor<T>().DateRange(x =>
                                        x.Field(fName).GreaterThan(valueSearch)));
                            }
                        }

                        // Any one entry that exceeds its bound satisfies the condition.
                        return new BoolQuery()
                        {
                            Should = shoulds
                        };
                    }
                // The same scheme as Greater, with an inclusive bound.
                case OperatorType.GreaterThanEqual:
                    // GreaterThanOrEquals makes the bound inclusive. With a DateTime value, a
                    // document stamped exactly at that instant matches here, unlike with Greater.
                    if (isSingle)
                    {
                        if (type == typeof(DateTime))
                        {
                            if (IsNestedField(firstField))
                            {
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryContainerDescriptor<T>().DateRange(x => x.Field(defaultFieldName)
                                        .GreaterThanOrEquals(DateMath.Anchored((DateTime)conditionParam.Value)))
                                };
                            }

                            return new QueryContainerDescriptor<T>().DateRange(x =>
                                x.Field(defaultFieldName)
                                    .GreaterThanOrEquals(DateMath.Anchored((DateTime)conditionParam.Value)));
                        }
                        else
                        {
                            if (IsNestedField(firstField))
                            {
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryContainerDescriptor<T>().DateRange(x =>
                                     x.Field(defaultFieldName).GreaterThanOrEquals(valueSearch))
                                };
                            }

                            // Inclusive text bound: the value "5" gives gte "5", again without
                            // parsing.
                            return new QueryContainerDescriptor<T>().DateRange(x =>
                                    x.Field(defaultFieldName).GreaterThanOrEquals(valueSearch));
                        };
                    }
                    else
                    {
                        var shoulds = new List<QueryContainer>();
                        // As in Greater, every entry, empty ones included, is looked up directly.
                        // Each entry picks the anchored bound or the text bound from its own eType
                        // and the value's run-time type.
                        foreach (var field in fields)
                        {
                            var fName = dicFieldName[field];
                            var eType = dicFieldType[field];
                            if (eType == typeof(DateTime) && conditionParam.Value is DateTime)
                            {
                                shoulds.Add(IsNestedField(field) ? new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryContainerDescriptor<T>().DateRange(x => x.Field(fName)
                                            .GreaterThanOrEquals(DateMath.Anchored((DateTime)conditionParam.Value)))
                                    }
                                    : new QueryContainerDescriptor<T>().DateRange(x =>
                                        x.Field(fName)
                                            .GreaterThanOrEquals(DateMath.Anchored((DateTime)conditionParam.Value))));
                            }
                            else
                            {
                                shoulds.Add(IsNestedField(field) ? new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryContainerDescriptor<T>().DateRange(x => x
                                            .Field(fName).GreaterThanOrEquals(valueSearch))
                                    }
                                    : new QueryContainerDescriptor<T>().DateRange(x =>
                                        x.Field(fName).GreaterThanOrEquals(valueSearch)));
                            }
                        }

                        return new BoolQuery()
                        {
                            Should = shoulds
                        };
                    }
                // Lower distinguishes integer, floating and other types, unlike Greater. Integer
                // fields use a long range, floating fields a numeric range, and anything else a
                // term (lexical) range on the text.
                case OperatorType.Lower:
                    if (isSingle)
                    {
                        if (type == typeof(DateTime))
                        {
                            if (IsNestedField(firstField))
                            {
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryContainerDescriptor<T>().DateRange(x => x.Field(defaultFieldName)
                                        .LessThan(DateMath.Anchored((DateTime)conditionParam.Value)))
                                };
                            }

                            return new QueryContainerDescriptor<T>().DateRange(x =>
                                x.Field(defaultFieldName)
                                    .LessThan(DateMath.Anchored((DateTime)conditionParam.Value)));
                        }
                        else if (type == typeof(short) || type == typeof(int) || type == typeof(long))
                        {
                            // Integer parsing uses the current culture. A value such as "12.5"
                            // fails and the whole condition is dropped (null). For example, "42"
                            // gives field < 42.
                            if (long.TryParse(valueSearch, out var valueLongSearch))
                            {
                                // For integer bounds, " 42" and "+42" parse, because default
                                // integer parsing allows surrounding whitespace and a leading
                                // sign. "1,000" does not parse, and text beyond the long range,
                                // such as twenty nines, also fails and drops the condition.
                                if (IsNestedField(firstField))
                                {
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new QueryContainerDescriptor<T>().LongRange(x =>
                                        x.Field(defaultFieldName).LessThan(valueLongSearch))
                                    };
                                }

                                return new QueryContainerDescriptor<T>().LongRange(x =>
                                  x.Field(defaultFieldName).LessThan(valueLongSearch));

                            }
                            else
                            {
                                // Unlike Greater, a value that does not parse gives null instead
                                // of an unparsed text bound, so the condition disappears rather
                                // than being sent as text.
                                return null;
                            }
                        }
                        else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                        {
                            // decimal fields are compared as double, so values beyond double
                            // precision are rounded before the comparison.
                            if (double.TryParse(valueSearch, out var valueDoubleSearch))
                            {
                                // double.TryParse follows the current culture's decimal and group
                                // separators, so the same text can parse to different numbers on
                                // machines with different cultures. A failure drops the condition.
                                if (IsNestedField(firstField))
                                {
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new QueryContainerDescriptor<T>().Range(x =>
                                      x.Field(defaultFieldName).LessThan(valueDoubleSearch))
                                    };
                                }

                                return new QueryContainerDescriptor<T>().Range(x =>
                                      x.Field(defaultFieldName).LessThan(valueDoubleSearch));

                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            // A term range compares strings lexically: "9" sorts after "10", so
                            // "10" < "9" holds.
                            if (IsNestedField(firstField))
                            {
                                // Nullable<int>, byte and any other type not listed above take
                                // this term range, since the tests compare against the exact types
                                // short, int, long, float, double and decimal.
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryContainerDescriptor<T>().TermRange(x =>
                                      x.Field(defaultFieldName).LessThan(valueSearch))
                                };
                            }

                            return new QueryContainerDescriptor<T>().TermRange(x =>
                                      x.Field(defaultFieldName).LessThan(valueSearch));
                        };
                    }
                    else
                    {
                        var shoulds = new List<QueryContainer>();
                        // No empty-entry skip here either. Each entry chooses its clause by its
                        // own eType, and a DateTime entry also needs a DateTime value to get the
                        // date bound.
                        foreach (var field in fields)
                        {
                            var fName = dicFieldName[field];
                            var eType = dicFieldType[field];
                            // A DateTime entry with a non-DateTime value is not rejected. It fails
                            // both numeric tests and ends in the term range branch with
                            // valueSearch.
                            if (eType == typeof(DateTime) && conditionParam.Value is DateTime)
                            {
                                shoulds.Add(IsNestedField(field) ? new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryContainerDescriptor<T>().DateRange(x => x.Field(fName)
                                            .LessThan(DateMath.Anchored((DateTime)conditionParam.Value)))
                                    }
                                    : new QueryContainerDescriptor<T>().DateRange(x =>
                                        x.Field(fName)
                                            .LessThan(DateMath.Anchored((DateTime)conditionParam.Value))));
                            }
                            else if (eType == typeof(short) || eType == typeof(int) ||
                                     eType == typeof(long))
                            {
                                // In the multi-field form, a value that fails to parse only drops
                                // that field's clause. If every field is dropped, the outer should
                                // is left empty.
                                if (long.TryParse(valueSearch, out var valueLongSearch))
                                {
                                    shoulds.Add(IsNestedField(field) ? new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new QueryContainerDescriptor<T>().LongRange(x =>
                                                x.Field(fName).LessThan(valueLongSearch))
                                        }
                                        : new QueryContainerDescriptor<T>().LongRange(x =>
                                            x.Field(fName).LessThan(valueLongSearch)));

                                }
                            }
                            else if (eType == typeof(float) || eType == typeof(double) || eType == typeof(decimal))
                            {
                                // A floating-point entry whose bound fails to parse is left out in
                                // the same way, while the other entries still contribute their
                                // clauses.
                                if (double.TryParse(valueSearch, out var valueDoubleSearch))
                                {
                                    shoulds.Add(IsNestedField(field) ? new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new QueryContainerDescriptor<T>().Range(x =>
                                                x.Field(fName).LessThan(valueDoubleSearch))
                                        }
                                        : new QueryContainerDescriptor<T>().Range(x =>
                                            x.Field(fName).LessThan(valueDoubleSearch)));
                                }
                            }
                            else
                            {
                                // Other types always add a term range on the text, so they never
                                // drop out of the OR.
                                shoulds.Add(IsNestedField(field) ? new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryContainerDescriptor<T>().TermRange(x =>
                                            x.Field(fName).LessThan(valueSearch))
                                    }
                                    : new QueryContainerDescriptor<T>().TermRange(x =>
                                        x.Field(fName).LessThan(valueSearch)));
                            }
                        }

                        return new BoolQuery()
                        {
                            Should = shoulds
                        };
                    }
                // The same scheme as Lower, with an inclusive bound.
                case OperatorType.LowerThanEqual:
                    if (isSingle)
                    {
                        if (type == typeof(DateTime))
                        {
                            if (IsNestedField(firstField))
                            {
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryContainerDescriptor<T>().DateRange(x => x.Field(defaultFieldName)
                                        .LessThanOrEquals(DateMath.Anchored((DateTime)conditionParam.Value)))
                                };
                            }

                            // Inclusive date bound: a document stamped exactly at the given
                            // instant matches here, unlike with Lower.
                            return new QueryContainerDescriptor<T>().DateRange(x =>
                                x.Field(defaultFieldName)
                                    .LessThanOrEquals(DateMath.Anchored((DateTime)conditionParam.Value)));
                        }
                        else if (type == typeof(short) || type == typeof(int) || type == typeof(long))
                        {
                            // For example, "100" gives field <= 100. Text that is not a whole
                            // number drops the condition.
                            if (long.TryParse(valueSearch, out var valueLongSearch))
                            {
                                if (IsNestedField(firstField))
                                {
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new QueryContainerDescriptor<T>().LongRange(x => 
                                            x.Field(defaultFieldName).LessThanOrEquals(valueLongSearch))
                                    };
                                }

                                return new QueryContainerDescriptor<T>().LongRange(x =>
                                    x.Field(defaultFieldName).LessThanOrEquals(valueLongSearch));

                            }
                            else
                            {
                                return null;
                            }
                        }
                        else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                        {
                            // With '.' as the current decimal separator, "2.5" gives field <= 2.5.
                            // decimal fields are compared through that double.
                            if (double.TryParse(valueSearch, out var valueDoubleSearch))
                            {
                                if (IsNestedField(firstField))
                                {
                                    return new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new QueryContainerDescriptor<T>().Range(x => x.Field(defaultFieldName)
                                            .LessThanOrEquals(valueDoubleSearch))
                                    };
                                }

                                return new QueryContainerDescriptor<T>().Range(x => x.Field(defaultFieldName)
                                    .LessThanOrEquals(valueDoubleSearch));

                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            // Other types get an inclusive term range compared lexically. "b" <=
                            // "b" holds, while "ba" <= "b" does not, because "b" sorts before
                            // "ba".
                            if (IsNestedField(firstField))
                            {
                                return new NestedQuery
                                {
                                    Path = GetNestedPath(firstField),
                                    Query = new QueryContainerDescriptor<T>().TermRange(x => x.Field(defaultFieldName)
                                        .LessThanOrEquals(valueSearch))
                                };
                            }

                            return new QueryContainerDescriptor<T>().TermRange(x => x.Field(defaultFieldName)
                                .LessThanOrEquals(valueSearch));
                        };
                    }
                    else
                    {
                        var shoulds = new List<QueryContainer>();
                        // Same per-entry dispatch as the Lower loop, with an inclusive bound in
                        // each clause. Empty entries are not skipped.
                        foreach (var field in fields)
                        {
                            var fName = dicFieldName[field];
                            var eType = dicFieldType[field];
                            if (eType == typeof(DateTime) && conditionParam.Value is DateTime)
                            {
                                shoulds.Add(IsNestedField(field) ? new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryContainerDescriptor<T>().DateRange(x => x.Field(fName)
                                            .LessThanOrEquals(DateMath.Anchored((DateTime)conditionParam.Value)))
                                    }
                                    : new QueryContainerDescriptor<T>().DateRange(x =>
                                        x.Field(fName)
                                            .LessThanOrEquals(DateMath.Anchored((DateTime) conditionParam.Value))));
                            }
                            else if (eType == typeof(short) || eType == typeof(int) ||
                                     eType == typeof(long))
                            {
                                // Fields whose bound fails to parse are left out of the OR without
                                // failing the whole condition.
                                if (long.TryParse(valueSearch, out var valueLongSearch))
                                {
                                    shoulds.Add(IsNestedField(field) ? new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new QueryContainerDescriptor<T>().LongRange(x => x.Field(fName)
                                                .LessThanOrEquals(valueLongSearch))
                                        }
                                        : new QueryContainerDescriptor<T>().LongRange(x => x.Field(fName)
                                            .LessThanOrEquals(valueLongSearch)));
                                }
                            }
                            else if (eType == typeof(float) || eType == typeof(double) || eType == typeof(decimal))
                            {
                                if (double.TryParse(valueSearch, out var valueDoubleSearch))
                                {
                                    shoulds.Add(IsNestedField(field) ? new NestedQuery
                                        {
                                            Path = GetNestedPath(field),
                                            Query = new QueryContainerDescriptor<T>().Range(x => x.Field(fName)
                                                .LessThanOrEquals(valueDoubleSearch))
                                        }
                                        : new QueryContainerDescriptor<T>().Range(x => x.Field(fName)
                                            .LessThanOrEquals(valueDoubleSearch)));
                                }
                            }
                            else
                            {
                                shoulds.Add(IsNestedField(field) ? new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new QueryContainerDescriptor<T>().TermRange(x => x
                                            .Field(fName).LessThanOrEquals(valueSearch))
                                    }
                                    : new QueryContainerDescriptor<T>().TermRange(x =>
                                        x.Field(fName).LessThanOrEquals(valueSearch)));
                            }
                        }

                        return new BoolQuery()
                        {
                            Should = shoulds
                        };
                    }
                // In treats the value as a list of accepted values; the cast fails for a
                // non-enumerable value. Null items are skipped for key fields and number fields,
                // but mean "field missing" in the general branch.
                case OperatorType.In:
                    // A key field is matched with an ids query against document ids, not against a
                    // mapped field. Numeric-typed keys are sent as numbers when they parse and as
                    // text otherwise.
                    if (IsKeyField(firstField))
                    {
                        // Ids are collected in item order; a duplicate item is added twice, which
                        // does not change which ids match. In always reads the first field here,
                        // and a multi-field list gets this far only with a value that the
                        // top-level collection check did not refuse.
                        var lstKey = new List<Id>();
                        // Items are read through the non-generic IEnumerable, so each arrives as
                        // object, with value types boxed, and ToString() supplies the text used
                        // below.
                        foreach (var itemValue in (IEnumerable)conditionParam.Value)
                        {
                            if (itemValue == null)
                                continue;
                            var _valueStr = itemValue.ToString();
                            // An item becomes a number only when the first field's type is an
                            // integer type and its text parses. For a string key "007" stays text,
                            // while for an int key it becomes 7.
                            if (type == typeof(byte) || type == typeof(short) || type == typeof(int) ||
                                type == typeof(long))
                            {
                                if (long.TryParse(_valueStr, out var _value))
                                {
                                    lstKey.Add(_value);
                                }
                                else
                                {
                                    // An integer-typed key that does not parse, such as "abc", is
                                    // still sent as text rather than dropped.
                                    lstKey.Add(_valueStr);
                                }
                            }
                            else
                            {
                                lstKey.Add(_valueStr);
                            }
                        }

                        // An empty list gives an ids query with no values, which matches nothing.
                        return new BoolQuery()
                        {
                            Must = new List<QueryContainer>
                            {
                                new IdsQuery()
                                {
                                    // The ids query compares against document ids, so
                                    // defaultFieldName serves only as the clause's Name here and
                                    // plays no part in matching.
                                    Name = defaultFieldName,
                                    Values = lstKey,
                                },
                            }
                        };
                    }

                    // Integer fields use one terms query. Items that parse as long are sent as
                    // numbers, and the rest are sent as their text, for example {"5", 7, "x"}
                    // gives terms [5, 7, "x"].
                    if (type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long))
                    {
                        // byte counts as an integer type here, unlike in Lower, LowerThanEqual and
                        // the range operators.
                        var lstValue = new List<object>();
                        foreach (var itemValue in (IEnumerable)conditionParam.Value)
                        {
                            if (itemValue == null)
                                continue;
                            var _valueStr = itemValue.ToString();
                            if (long.TryParse(_valueStr, out var _value))
                            {
                                lstValue.Add(_value);
                            }
                            else
                            {
                                lstValue.Add(_valueStr);
                            }
                        }

                        // The terms clause under must matches a document whose field holds any one
                        // of the listed terms.
                        return new BoolQuery()
                        {
                            Must = new List<QueryContainer>
                            {
                                new TermsQuery()
                                {
                                    Name = defaultFieldName,
                                    Field = defaultFieldName,
                                    Terms = lstValue,
                                },
                            }
                        };
                    }
                    else
                    {
                        // Other types OR one clause per item: null means missing, "" on a string
                        // field means "exists but empty", and any other item is passed as a raw
                        // query_string. An empty list leaves the should empty.
                        var shoulds = new List<QueryContainer>();
                        // Each item adds one alternative, so {null, "x"} matches documents lacking
                        // the field or matching the query string "x".
                        foreach (var itemValue in (IEnumerable)conditionParam.Value)
                        {
                            if (itemValue == null)
                            {
                                if (IsNestedField(firstField))
                                {
                                    shoulds.Add(new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new BoolQuery()
                                        {
                                            MustNot = new List<QueryContainer>()
                                                {
                                                    new ExistsQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName
                                                    }
                                                }
                                        }
                                    });
                                }
                                else
                                {
                                    shoulds.Add(new BoolQuery()
                                    {
                                        MustNot = new List<QueryContainer>()
                                            {
                                                new ExistsQuery()
                                                {
                                                    Field = defaultFieldName,
                                                    Name = defaultFieldName
                                                }
                                            }
                                    });
                                }
                            }
                            else
                            {
                                // The fallback to "" never applies here, because null items were
                                // handled above.
                                var _valueStr = (itemValue ?? string.Empty).ToString();
                                // The "exists but empty" test applies only to string fields. An
                                // empty item on any other field type falls through to a
                                // query_string with empty text.
                                if (type == typeof(string))
                                {
                                    if (_valueStr == string.Empty)
                                    {
                                        if (IsNestedField(firstField))
                                        {
                                            shoulds.Add(new NestedQuery
                                            {
                                                Path = GetNestedPath(firstField),
                                                Query = new BoolQuery()
                                                {
                                                    Must = new List<QueryContainer>()
                                                    {
                                                        new ExistsQuery()
                                                        {
                                                            Field = defaultFieldName,
                                                            Name = defaultFieldName
                                                        }
                                                    },
                                                    MustNot = new List<QueryContainer>()
                                                    {
                                                        new WildcardQuery()
                                                        {
                                                            Field = defaultFieldName,
                                                            Name = defaultFieldName,
                                                            Value = "*"
                                                        }
                                                    }
                                                }
                                            });
                                        }
                                        else
                                        {
                                            shoulds.Add(new BoolQuery()
                                            {
                                                Must = new List<QueryContainer>()
                                                {
                                                    new ExistsQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName
                                                    }
                                                },
                                                MustNot = new List<QueryContainer>()
                                                {
                                                    new WildcardQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName,
                                                        Value = "*"
                                                    }
                                                }
                                            });
                                        }

                                        continue;
                                    }
                                }
                                // The item text is query_string syntax, so operators or wildcards
                                // inside an item are interpreted by the engine.
                                if (IsNestedField(firstField))
                                {
                                    shoulds.Add(new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new QueryStringQuery
                                        {
                                            DefaultField = defaultFieldName,
                                            Query = _valueStr
                                        }
                                    });
                                }
                                else
                                {
                                    shoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = _valueStr
                                    });
                                }
                            }
                        }


                        // A bool with only should clauses needs one match, so a document passes
                        // when any item's clause matches it.
                        return new BoolQuery
                        {
                            Should = shoulds
                        };
                    }
                // NotIn mirrors In, with the clauses placed under must_not.
                case OperatorType.NotIn:
                    // Key fields are handled through ids before any type test, exactly as in In,
                    // with the same number-or-text conversion of each item.
                    if (IsKeyField(firstField))
                    {
                        var lstKey = new List<Id>();
                        foreach (var itemValue in (IEnumerable)conditionParam.Value)
                        {
                            if (itemValue == null)
                                continue;
                            var _valueStr = itemValue.ToString();
                            if (type == typeof(byte) || type == typeof(short) || type == typeof(int) ||
                                type == typeof(long))
                            {
                                if (long.TryParse(_valueStr, out var _value))
                                {
                                    lstKey.Add(_value);
                                }
                                else
                                {
                                    lstKey.Add(_valueStr);
                                }
                            }
                            else
                            {
                                lstKey.Add(_valueStr);
                            }
                        }

                        // Documents whose id is in the list are excluded; an empty list excludes
                        // nothing.
                        return new BoolQuery()
                        {
                            MustNot = new List<QueryContainer>
                            {
                                new IdsQuery()
                                {
                                    Name = defaultFieldName,
                                    Values = lstKey,
                                },
                            }
                        };
                    }

                    // Integer fields get one terms query under must_not. A document is removed
                    // when its field holds any listed number, and kept when the field is missing.
                    if (type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long))
                    {
                        var lstValue = new List<object>();
                        foreach (var itemValue in (IEnumerable)conditionParam.Value)
                        {
                            if (itemValue == null)
                                continue;
                            var itemValueStr = itemValue.ToString();
                            // For the items {1, "2", "z"} the terms become [1, 2, "z"], the first
                            // two as long values. Null items are skipped, so they exclude nothing
                            // in this branch.
                            if (long.TryParse(itemValueStr, out var _value))
                            {
                                lstValue.Add(_value);
                            }
                            else
                            {
                                lstValue.Add(itemValueStr);
                            }
                        }

                        return new BoolQuery()
                        {
                            MustNot = new List<QueryContainer>
                        {
                            new TermsQuery()
                            {
                                Name = defaultFieldName,
                                Field = defaultFieldName,
                                Terms = lstValue,
                            },
                        }
                        };
                    }
                    else
                    {
                        // The per-item clauses are built as for In. The list is then put under
                        // must_not.
                        var shoulds = new List<QueryContainer>();
                        foreach (var itemValue in (IEnumerable)conditionParam.Value)
                        {
                            // A null item adds a "missing" clause. Under the outer must_not it
                            // excludes documents that lack the field.
                            if (itemValue == null)
                            {
                                if (IsNestedField(firstField))
                                {
                                    shoulds.Add(new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new BoolQuery()
                                        {
                                            MustNot = new List<QueryContainer>()
                                                {
                                                    new ExistsQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName
                                                    }
                                                }
                                        }
                                    });
                                }
                                else
                                {
                                    shoulds.Add(new BoolQuery()
                                    {
                                        MustNot = new List<QueryContainer>()
                                            {
                                                new ExistsQuery()
                                                {
                                                    Field = defaultFieldName,
                                                    Name = defaultFieldName
                                                }
                                            }
                                    });
                                }
                            }
                            else
                            {
                                // The null fallback never applies, since null items took the
                                // branch above. For a non-string field every non-null item, empty
                                // or not, becomes a query_string.
                                var _valueStr = (itemValue ?? string.Empty).ToString();
                                if (type == typeof(string))
                                {
                                    // An empty item adds an "exists but empty" clause. Under
                                    // must_not this excludes documents whose value is empty.
                                    if (_valueStr == string.Empty)
                                    {
                                        if (IsNestedField(firstField))
                                        {
                                            shoulds.Add(new NestedQuery
                                            {
                                                Path = GetNestedPath(firstField),
                                                Query = new BoolQuery()
                                                {
                                                    Must = new List<QueryContainer>()
                                                    {
                                                        new ExistsQuery()
                                                        {
                                                            Field = defaultFieldName,
                                                            Name = defaultFieldName
                                                        }
                                                    },
                                                    MustNot = new List<QueryContainer>()
                                                    {
                                                        new WildcardQuery()
                                                        {
                                                            Field = defaultFieldName,
                                                            Name = defaultFieldName,
                                                            Value = "*"
                                                        }
                                                    }
                                                }
                                            });
                                        }
                                        else
                                        {
                                            shoulds.Add(new BoolQuery()
                                            {
                                                Must = new List<QueryContainer>()
                                                {
                                                    new ExistsQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName
                                                    }
                                                },
                                                MustNot = new List<QueryContainer>()
                                                {
                                                    new WildcardQuery()
                                                    {
                                                        Field = defaultFieldName,
                                                        Name = defaultFieldName,
                                                        Value = "*"
                                                    }
                                                }
                                            });
                                        }

                                        continue;
                                    }
                                }
                                // Non-empty items become query_string clauses; under the outer
                                // must_not, a document matching any item's query text is removed.
                                if (IsNestedField(firstField))
                                {
                                    shoulds.Add(new NestedQuery
                                    {
                                        Path = GetNestedPath(firstField),
                                        Query = new QueryStringQuery
                                        {
                                            DefaultField = defaultFieldName,
                                            Query = _valueStr
                                        }
                                    });
                                }
                                else
                                {
                                    shoulds.Add(new QueryStringQuery
                                    {
                                        DefaultField = defaultFieldName,
                                        Query = _valueStr
                                    });
                                }
                            }
                        }

                        // must_not: a document is excluded if any item clause matches it.
                        return new BoolQuery
                        {
                            MustNot = shoulds
                        };
                    }
                // InRange: an inclusive range on the first listed field. A null Start or End
                // leaves that side open, and a bound that fails to parse for a numeric type is
                // also left open rather than failing. For example, Start=10, End=20 on an int
                // field gives 10 <= field <= 20.
                case OperatorType.InRange:
                    // The as-cast yields null for anything but a RangeValue, so a list or scalar
                    // value ends the condition here. With several fields a RangeValue was already
                    // refused, so the range always targets the single listed field.
                    var rangeValue = conditionParam.Value as RangeValue;
                    if (rangeValue == null)
                    {
                        return null;
                    }

                    // rangeShoulds collects zero, one or two bound clauses. Despite its name, they
                    // are combined under must below, not should.
                    var rangeShoulds = new List<QueryContainer>();

                    // Start is tested only against null. An empty-string Start does not parse on
                    // numeric fields and adds no bound, but on other fields it becomes gte ""
                    // through the string cast.
                    if (rangeValue.Start != null)
                    {
                        if (type == typeof(short) || type == typeof(int) || type == typeof(long))
                        {
                            // The bound goes through ToString before parsing, so a boxed int 10
                            // and the text "10" both give gte 10. A bound beyond the long range
                            // fails to parse and leaves this side open.
                            if (long.TryParse(rangeValue.Start.ToString(), out var valueStart))
                            {
                                rangeShoulds.Add(new QueryContainerDescriptor<T>().LongRange(x =>
                                    x.Field(defaultFieldName).GreaterThanOrEquals(valueStart)));
                            }
                        }
                        else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                        {
                            if (double.TryParse(rangeValue.Start.ToString(), out var valueStart))
                            {
                                rangeShoulds.Add(new QueryContainerDescriptor<T>().Range(x =>
                                  x.Field(defaultFieldName).GreaterThanOrEquals(valueStart)));
                            }
                        }
                        else
                        {
                            // For types other than the listed numbers, the bound is cast to
                            // string. A bound object of any other type makes this cast throw.
                            rangeShoulds.Add(new QueryContainerDescriptor<T>().TermRange(x => x
                                .Field(defaultFieldName).GreaterThanOrEquals((string)rangeValue.Start)));
                        }
                    }

                    // End uses the same three-way type split as Start and adds an inclusive upper
                    // bound. Start 10 with End null therefore gives field >= 10 alone.
                    if (rangeValue.End != null)
                    {
                        if (type == typeof(short) || type == typeof(int) || type == typeof(long))
                        {
                            if (long.TryParse(rangeValue.End.ToString(), out var valueEnd))
                            {
                                rangeShoulds.Add(new QueryContainerDescriptor<T>().LongRange(x =>
                                   x.Field(defaultFieldName).LessThanOrEquals(valueEnd)));
                            }
                        }
                        else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                        {
                            if (double.TryParse(rangeValue.End.ToString(), out var valueEnd))
                            {
                                rangeShoulds.Add(new QueryContainerDescriptor<T>().Range(x =>
                                   x.Field(defaultFieldName).LessThanOrEquals(valueEnd)));
                            }
                        }
                        else
                        {
                            // Other types cast End to string for an inclusive lexical upper bound,
                            // so End "m" admits "m" itself but not "ma".
                            rangeShoulds.Add(new QueryContainerDescriptor<T>().TermRange(x => x
                                .Field(defaultFieldName).LessThanOrEquals((string)rangeValue.End)));
                        }
                    }

                    // Both bounds go under must, so both must hold. With no usable bound the bool
                    // has no clauses, and the engine then treats it as matching everything.
                    var boolQuery = new BoolQuery
                    {
                        Must = rangeShoulds
                    };

                    // Both bound clauses go inside one nested query, so one nested item must
                    // satisfy both. A parent with one item below Start and another above End does
                    // not match.
                    if (IsNestedField(firstField))
                    {
                        return new NestedQuery
                        {
                            Path = GetNestedPath(firstField),
                            Query = boolQuery
                        };
                    }



                    return boolQuery;
                // InRangeDate: an inclusive date range; a missing start or end leaves that side
                // open. A null value, or one of another type, drops the condition.
                case OperatorType.InRangeDate:
                    // Only a single field reaches here with a RangeDateValue. A single
                    // non-DateTime field also passes the top-level check, because the value is not
                    // a DateTime, and the date range is then sent against that field unchanged.
                    var rangeDateValue = conditionParam.Value as RangeDateValue;
                    if (rangeDateValue == null)
                    {
                        return null;
                    }

                    var rangeDateShoulds = new List<QueryContainer>();
                    // The cast unwraps StartDate after HasValue has confirmed it, giving an
                    // inclusive lower bound anchored at that instant.
                    if (rangeDateValue.StartDate.HasValue)
                    {
                        rangeDateShoulds.Add(new QueryContainerDescriptor<T>().DateRange(x =>
                            x.Field(defaultFieldName).GreaterThanOrEquals(DateMath.Anchored((DateTime)rangeDateValue.StartDate))));
                    }

                    // EndDate is inclusive as well, so when StartDate and EndDate are equal only
                    // documents at exactly that instant match.
                    if (rangeDateValue.EndDate.HasValue)
                    {
                        rangeDateShoulds.Add(new QueryContainerDescriptor<T>().DateRange(x =>
                            x.Field(defaultFieldName).LessThanOrEquals(DateMath.Anchored((DateTime)rangeDateValue.EndDate))));
                    }

                    // With neither date set, the bool has no clauses and the engine treats it as
                    // matching all documents.
                    var boolDateQuery = new BoolQuery
                    {
                        Must = rangeDateShoulds
                    };

                    // Both date bounds share one nested query, so a single nested item must fall
                    // inside the whole range.
                    if (IsNestedField(firstField))
                    {
                        return new NestedQuery
                        {
                            Path = GetNestedPath(firstField),
                            Query = boolDateQuery
                        };
                    }

                    return boolDateQuery;

                // OutRange is the complement of InRange. It matches values below Start or above
                // End, with both limits exclusive, so the bounds themselves count as inside. For
                // example, Start=10, End=20 gives field < 10 OR field > 20.
                case OperatorType.OutRange:
                    // Only a RangeValue is accepted. A single DateTime field never gets here with
                    // one, because the top-level check requires a DateTime or RangeDateValue for
                    // such a field.
                    var outRangeValue = conditionParam.Value as RangeValue;
                    if (outRangeValue == null)
                    {
                        return null;
                    }

                    var notRangeShoulds = new List<QueryContainer>();

                    // A missing Start leaves only the upper-side clause: Start null with End 20
                    // gives field > 20.
                    if (outRangeValue.Start != null)
                    {
                        // Bound conversion matches InRange: integer types parse as long, floating
                        // types as double, and other types cast the bound to string. A bound that
                        // fails to parse adds no clause.
                        if (type == typeof(short) || type == typeof(int) || type == typeof(long))
                        {
                            if (long.TryParse(outRangeValue.Start.ToString(), out var outValueStart))
                            {
                                notRangeShoulds.Add(new QueryContainerDescriptor<T>().LongRange(x =>
                                   x.Field(defaultFieldName).LessThan(outValueStart)));
                            }
                        }
                        else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                        {
                            if (double.TryParse(outRangeValue.Start.ToString(), out var outValueStart))
                            {
                                notRangeShoulds.Add(new QueryContainerDescriptor<T>().Range(x =>
                                    x.Field(defaultFieldName).LessThan(outValueStart)));
                            }
                        }
                        else
                        {
                            // Lexical lower side: Start "m" matches text that sorts before "m",
                            // such as "apple".
                            notRangeShoulds.Add(new QueryContainerDescriptor<T>().TermRange(x => x
                                .Field(defaultFieldName).LessThan((string)outRangeValue.Start)));
                        }
                    }

                    if (outRangeValue.End != null)
                    {
                        if (type == typeof(short) || type == typeof(int) || type == typeof(long))
                        {
                            if (long.TryParse(outRangeValue.End.ToString(), out var outValueEnd))
                            {
                                notRangeShoulds.Add(new QueryContainerDescriptor<T>().LongRange(x =>
                                    x.Field(defaultFieldName).GreaterThan(outValueEnd)));
                            }
                        }
                        else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                        {
                            if (double.TryParse(outRangeValue.End.ToString(), out var outValueEnd))
                            {
                                notRangeShoulds.Add(new QueryContainerDescriptor<T>().Range(x =>
                                    x.Field(defaultFieldName).GreaterThan(outValueEnd)));
                            }
                        }
                        else
                        {
                            // Lexical upper side: End "m" matches "ma" and "zebra", but not "m"
                            // itself, since the bound is exclusive.
                            notRangeShoulds.Add(new QueryContainerDescriptor<T>().TermRange(x => x.Field(defaultFieldName)
                                .GreaterThan((string)outRangeValue.End)));
                        }
                    }

                    // Either side is enough (should). With no usable bound the bool is empty and
                    // the engine matches everything.
                    var boolNotQuery = new BoolQuery { Should = notRangeShoulds };

                    // Inside a nested path the should is evaluated per item, so one item below
                    // Start or above End is enough for the parent.
                    if (IsNestedField(firstField))
                    {
                        return new NestedQuery
                        {
                            Path = GetNestedPath(firstField),
                            Query = boolNotQuery
                        };
                    }

                    return boolNotQuery;

                // ExistsProp ignores the value; it also bypassed the null-value type check above.
                // With several fields, any field being present is enough. A nested field is
                // looked up inside its nested objects.
                case OperatorType.ExistsProp:
                    // Single field: one exists clause under must, wrapped in a nested query for a
                    // nested path. Unlike most clauses in this method, no Name is set here.
                    if (isSingle)
                    {
                        return new BoolQuery()
                        {
                            Must = new List<QueryContainer>()
                                    {
                                        IsNestedField(firstField) ? new NestedQuery
                                        {
                                            Path = GetNestedPath(firstField),
                                            Query = new ExistsQuery { Field = defaultFieldName }
                                        }
                                        : new ExistsQuery()
                                        {
                                            Field = defaultFieldName
                                        }
                                    }
                        };
                    }

                    var existsShoulds = new List<QueryContainer>();

                    // There is no empty-entry skip; every entry was validated at the top, so the
                    // lookup finds it. Each entry becomes its own bool with one must clause, and
                    // the entries are ORed.
                    foreach (var field in fields)
                    {
                        var fieldName = dicFieldName[field];

                        existsShoulds.Add(new BoolQuery()
                        {
                            Must = new List<QueryContainer>()
                                {
                                    IsNestedField(field) ? new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new ExistsQuery { Field = fieldName }
                                    }
                                    : new ExistsQuery()
                                    {
                                        Field = fieldName
                                    }
                                }
                        });
                    }
                    return new BoolQuery()
                    {
                        Should = existsShoulds
                    };
                // NotExistsProp ignores the value. With several fields, the document matches when
                // at least one listed field is missing.
                case OperatorType.NotExistsProp:
                    // Single field: must_not wraps the nested query, so a parent is excluded when
                    // any nested item carries the field, and a parent with no nested items passes.
                    if (isSingle)
                    {
                        return new BoolQuery()
                        {
                            MustNot = new List<QueryContainer>()
                                    {
                                        IsNestedField(firstField) ? new NestedQuery
                                        {
                                            Path = GetNestedPath(firstField),
                                            Query = new ExistsQuery { Field = defaultFieldName }
                                        }
                                        : new ExistsQuery()
                                        {
                                            Field = defaultFieldName
                                        }
                                    }
                        };
                    }

                    var notExistsShoulds = new List<QueryContainer>();

                    // For "A,B", a document holding A but not B matches, as does one holding
                    // neither. Only documents that have both fields are left out.
                    foreach (var field in fields)
                    {
                        var fieldName = dicFieldName[field];

                        notExistsShoulds.Add(new BoolQuery()
                        {
                            MustNot = new List<QueryContainer>()
                                {
                                    IsNestedField(field) ? new NestedQuery
                                    {
                                        Path = GetNestedPath(field),
                                        Query = new ExistsQuery { Field = fieldName }
                                    }
                                    : new ExistsQuery()
                                    {
                                        Field = fieldName
                                    }
                                }
                        });
                    }

                    return new BoolQuery()
                    {
                        Should = notExistsShoulds
                    };
                // Operators not listed above give no query.
                default:
                    return null;
            }

        }
    }
}
