// Stand-in document server (not a real database): filters, projections, sorts, updates and aggregation pipelines
// evaluated over in-memory BSON documents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace DocServer {
	public static class Query {
		/// <summary>The values at a dotted path; arrays on the way are expanded (as the server matches array elements).</summary>
		private static List<BsonValue> Values(BsonValue value, string path) {
			var result = new List<BsonValue>();
			Collect(value, path.Split('.'), 0, result);
			return result;
		}

		private static void Collect(BsonValue value, string[] parts, int index, List<BsonValue> result) {
			if (index == parts.Length) {
				result.Add(value);
				if (value.IsBsonArray) {
					result.AddRange(value.AsBsonArray);
				}
				return;
			}
			if (value.IsBsonDocument) {
				if (value.AsBsonDocument.TryGetValue(parts[index], out var child)) {
					Collect(child, parts, index + 1, result);
				}
			}
			else if (value.IsBsonArray) {
				if (int.TryParse(parts[index], out int position) && position < value.AsBsonArray.Count) {
					Collect(value.AsBsonArray[position], parts, index + 1, result);
				}
				else {
					foreach (var item in value.AsBsonArray) {
						if (item.IsBsonDocument) {
							Collect(item, parts, index, result);
						}
					}
				}
			}
		}

		/// <summary>The first value at a path, or null when the path is missing.</summary>
		public static BsonValue First(BsonDocument document, string path) {
			BsonValue value = document;
			foreach (var part in path.Split('.')) {
				if (value.IsBsonDocument && value.AsBsonDocument.TryGetValue(part, out var child)) {
					value = child;
				}
				else if (value.IsBsonArray && int.TryParse(part, out int i) && i < value.AsBsonArray.Count) {
					value = value.AsBsonArray[i];
				}
				else {
					return null;
				}
			}
			return value;
		}

		private static int TypeClass(BsonValue value) {
			if (value.IsNumeric) {
				return 1;
			}
			if (value.IsString || value.BsonType == BsonType.Symbol) {
				return 2;
			}
			return 100 + (int)value.BsonType;
		}

		/// <summary>Orders values: numbers with numbers, strings with strings, else by type.</summary>
		public static int Compare(BsonValue left, BsonValue right) {
			int leftClass = TypeClass(left), rightClass = TypeClass(right);
			if (leftClass != rightClass) {
				return leftClass.CompareTo(rightClass);
			}
			if (left.IsNumeric) {
				return left.ToDecimal().CompareTo(right.ToDecimal());
			}
			return left.CompareTo(right);
		}

		public static bool Matches(BsonDocument document, BsonDocument filter) {
			if (filter == null) {
				return true;
			}
			foreach (var element in filter) {
				switch (element.Name) {
				case "$and":
					if (!element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument))) {
						return false;
					}
					break;
				case "$or":
					if (!element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument))) {
						return false;
					}
					break;
				default:
					if (!FieldMatches(Values(document, element.Name), element.Value)) {
						return false;
					}
					break;
				}
			}
			return true;
		}

		private static bool IsOperatorDocument(BsonValue condition) {
			return condition.IsBsonDocument && condition.AsBsonDocument.ElementCount > 0 && condition.AsBsonDocument.GetElement(0).Name.StartsWith("$");
		}

		private static bool FieldMatches(List<BsonValue> values, BsonValue condition) {
			if (!IsOperatorDocument(condition)) {
				return Equal(values, condition);
			}
			foreach (var op in condition.AsBsonDocument) {
				BsonValue operand = op.Value;
				bool ok;
				switch (op.Name) {
				case "$ne":
					ok = !Equal(values, operand);
					break;
				case "$gt":
					ok = values.Any(v => TypeClass(v) == TypeClass(operand) && Compare(v, operand) > 0);
					break;
				case "$gte":
					ok = values.Any(v => TypeClass(v) == TypeClass(operand) && Compare(v, operand) >= 0);
					break;
				case "$lt":
					ok = values.Any(v => TypeClass(v) == TypeClass(operand) && Compare(v, operand) < 0);
					break;
				case "$lte":
					ok = values.Any(v => TypeClass(v) == TypeClass(operand) && Compare(v, operand) <= 0);
					break;
				case "$in":
					ok = operand.AsBsonArray.Any(o => Equal(values, o));
					break;
				case "$regex":
					// Only the pattern is read here, so a sibling $options key reaches the default
					// case and throws, whereas MongoDB accepts $options as regex flags next to
					// $regex.
					var regex = new Regex(operand.AsString);
					ok = values.Any(v => v.IsString && regex.IsMatch(v.AsString));
					break;
				default:
					// Query operators outside this list, such as $nin or $exists, throw here,
					// while MongoDB supports them.
					throw new InvalidOperationException("unknown operator: " + op.Name);
				}
				if (!ok) {
					return false;
				}
			}
			return true;
		}

		private static bool Equal(List<BsonValue> values, BsonValue operand) {
			if (operand.IsBsonRegularExpression) {
				var regex = operand.AsBsonRegularExpression.ToRegex();
				return values.Any(v => v.IsString && regex.IsMatch(v.AsString));
			}
			if (operand.IsBsonNull) {
				return values.Count == 0 || values.Any(v => v.IsBsonNull);
			}
			return values.Any(v => TypeClass(v) == TypeClass(operand) && Compare(v, operand) == 0);
		}

		public static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> rows, BsonDocument sort) {
			var list = rows.ToList();
			list.Sort((a, b) => {
				foreach (var key in sort) {
					int result = Compare(First(a, key.Name) ?? BsonNull.Value, First(b, key.Name) ?? BsonNull.Value);
					if (result != 0) {
						return key.Value.ToInt32() < 0 ? -result : result;
					}
				}
				return 0;
			});
			return list;
		}

		/// <summary>
		/// Applies an inclusion projection (dotted paths allowed; _id kept unless excluded); a field given an
		/// expression ($project) takes its value.
		/// </summary>
		public static BsonDocument Project(BsonDocument document, BsonDocument projection) {
			if (projection == null || projection.ElementCount == 0) {
				return document;
			}
			var result = new BsonDocument();
			if (document.Contains("_id") && (!projection.Contains("_id") || Truthy(projection["_id"]))) {
				result["_id"] = document["_id"];
			}
			foreach (var element in projection.Where(e => e.Name != "_id")) {
				if (!element.Value.IsNumeric && !element.Value.IsBoolean) {
					result[element.Name] = Expression(document, element.Value);
					continue;
				}
				var value = First(document, element.Name);
				if (Truthy(element.Value) && value != null) {
					Set(result, element.Name, value);
				}
			}
			return result;
		}

		private static bool Truthy(BsonValue value) {
			return value.IsBoolean ? value.AsBoolean : !value.IsNumeric || value.ToDouble() != 0;
		}

		public static void Set(BsonDocument document, string path, BsonValue value) {
			var parts = path.Split('.');
			var current = document;
			for (int i = 0; i < parts.Length - 1; i++) {
				if (!current.TryGetValue(parts[i], out var child) || !child.IsBsonDocument) {
					child = new BsonDocument();
					current[parts[i]] = child;
				}
				current = child.AsBsonDocument;
			}
			current[parts[parts.Length - 1]] = value;
		}

		/// <summary>Applies an update: $set and $push operators.</summary>
		public static void Apply(BsonDocument document, BsonDocument change) {
			foreach (var op in change) {
				foreach (var field in op.Value.AsBsonDocument) {
					switch (op.Name) {
					case "$set":
						Set(document, field.Name, field.Value);
						break;
					case "$push":
						var array = First(document, field.Name);
						if (array == null || !array.IsBsonArray) {
							array = new BsonArray();
							Set(document, field.Name, array);
						}
						array.AsBsonArray.Add(field.Value);
						break;
					default:
						throw new InvalidOperationException("unknown update operator: " + op.Name);
					}
				}
			}
		}

		/// <summary>Runs $match, $project, $group, $sort, $limit and $unwind stages.</summary>
		public static List<BsonDocument> Aggregate(List<BsonDocument> rows, BsonArray pipeline) {
			foreach (BsonDocument stage in pipeline) {
				var element = stage.GetElement(0);
				switch (element.Name) {
				case "$match":
					rows = rows.Where(d => Matches(d, element.Value.AsBsonDocument)).ToList();
					break;
				case "$sort":
					rows = Sort(rows, element.Value.AsBsonDocument).ToList();
					break;
				case "$limit":
					rows = rows.Take(element.Value.ToInt32()).ToList();
					break;
				case "$unwind":
					// {path: "$path", includeArrayIndex: name} (the item's position as a long).
					var unwind = element.Value.AsBsonDocument;
					// Only the document form with both path and includeArrayIndex present is read
					// here. MongoDB also accepts a plain path string and makes includeArrayIndex
					// optional.
					string path = unwind["path"].AsString.Substring(1);
					string indexName = unwind["includeArrayIndex"].AsString;
					rows = rows.SelectMany(d => {
						var array = First(d, path);
						if (array == null || !array.IsBsonArray) {
							// A null value at the path keeps the document here, while MongoDB
							// drops it unless preserveNullAndEmptyArrays is set. A non-array value
							// is also kept without the index field, where MongoDB sets that field
							// to null.
							return array == null ? new BsonDocument[0] : new[] { d };
						}
						return array.AsBsonArray.Select((item, position) => {
							var copy = d.DeepClone().AsBsonDocument;
							Set(copy, path, item);
							copy[indexName] = (long)position;
							return copy;
						});
					}).ToList();
					break;
				case "$project":
					rows = rows.Select(d => Project(d, element.Value.AsBsonDocument)).ToList();
					break;
				case "$group":
					rows = Group(rows, element.Value.AsBsonDocument);
					break;
				default:
					// Stages MongoDB supports but this list lacks, such as $skip or $count, throw
					// here.
					throw new InvalidOperationException("unknown pipeline stage: " + element.Name);
				}
			}
			return rows;
		}

		private static BsonValue Expression(BsonDocument document, BsonValue expression) {
			if (expression.IsString && expression.AsString.StartsWith("$")) {
				return First(document, expression.AsString.Substring(1)) ?? BsonNull.Value;
			}
			if (expression.IsBsonDocument && expression.AsBsonDocument.ElementCount == 1 && expression.AsBsonDocument.GetElement(0).Name == "$cond") {
				var arguments = expression["$cond"].AsBsonArray;
				return Expression(document, Expression(document, arguments[0]).AsBoolean ? arguments[1] : arguments[2]);
			}
			if (expression.IsBsonDocument && expression.AsBsonDocument.ElementCount == 1 && expression.AsBsonDocument.GetElement(0).Name == "$gt") {
				// Null and missing values are below every other value.
				var left = Expression(document, expression["$gt"][0]);
				var right = Expression(document, expression["$gt"][1]);
				return left.IsBsonNull || right.IsBsonNull ? !left.IsBsonNull && right.IsBsonNull : Compare(left, right) > 0;
			}
			if (expression.IsBsonDocument && expression.AsBsonDocument.ElementCount == 1 && expression.AsBsonDocument.GetElement(0).Name == "$size") {
				return Expression(document, expression["$size"]).AsBsonArray.Count;
			}
			if (expression.IsBsonDocument && !IsOperatorDocument(expression)) {
				var result = new BsonDocument();
				foreach (var element in expression.AsBsonDocument) {
					result[element.Name] = Expression(document, element.Value);
				}
				return result;
			}
			return expression;
		}

		private static List<BsonDocument> Group(List<BsonDocument> rows, BsonDocument spec) {
			var groups = new List<KeyValuePair<BsonValue, List<BsonDocument>>>();
			foreach (var row in rows) {
				var key = Expression(row, spec["_id"]);
				int index = groups.FindIndex(g => g.Key.Equals(key));
				if (index < 0) {
					groups.Add(new KeyValuePair<BsonValue, List<BsonDocument>>(key, new List<BsonDocument> { row }));
				}
				else {
					groups[index].Value.Add(row);
				}
			}
			var result = new List<BsonDocument>();
			foreach (var group in groups) {
				var output = new BsonDocument("_id", group.Key);
				foreach (var field in spec.Where(e => e.Name != "_id")) {
					var accumulator = field.Value.AsBsonDocument.GetElement(0);
					var values = group.Value.Select(d => Expression(d, accumulator.Value)).ToList();
					var numbers = values.Where(v => v.IsNumeric).ToList();
					switch (accumulator.Name) {
					case "$sum":
						output[field.Name] = numbers.All(v => v.IsInt32) && numbers.Sum(v => (long)v.AsInt32) <= int.MaxValue ? (BsonValue)numbers.Sum(v => v.AsInt32)
							: numbers.All(v => v.IsInt32 || v.IsInt64) ? (BsonValue)numbers.Sum(v => v.ToInt64()) : numbers.Sum(v => v.ToDouble());
						break;
					case "$avg":
						output[field.Name] = numbers.Count == 0 ? (BsonValue)BsonNull.Value : numbers.Average(v => v.ToDouble());
						break;
					case "$min":
						output[field.Name] = values.Where(v => !v.IsBsonNull).OrderBy(v => v, Comparer<BsonValue>.Create(Compare)).FirstOrDefault() ?? BsonNull.Value;
						break;
					case "$max":
						output[field.Name] = values.Where(v => !v.IsBsonNull).OrderBy(v => v, Comparer<BsonValue>.Create(Compare)).LastOrDefault() ?? BsonNull.Value;
						break;
					case "$addToSet":
						var set = new BsonArray();
						foreach (var value in values.Where(v => !set.Contains(v))) {
							set.Add(value);
						}
						output[field.Name] = set;
						break;
					default:
						throw new InvalidOperationException("unknown accumulator: " + accumulator.Name);
					}
				}
				result.Add(output);
			}
			return result;
		}
	}
}
