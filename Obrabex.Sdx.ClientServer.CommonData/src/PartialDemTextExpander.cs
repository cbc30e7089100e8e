/*
 * Works out which DEMText applies to each pairing of a data exchange mechanism and a security
 * label, then merges partial texts over those choices into standalone texts. The constructor
 * stores copies of the inputs. Build does the rest: it fills a grid whose rows are mechanism ids
 * and whose columns are labels, each cell a bit mask of text indexes. Non-partial texts claim
 * empty cells by key matching, and partial texts are ORed into cells that already hold a text.
 * combine then turns the cells that share one mask into one text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;


namespace Obrabex.Sdx.ClientServer.CommonData
{
	public class PartialDemTextExpander
	{
		public PartialDemTextExpander(string[] securityLabelIds, DataExchangeMechanism[] dems, DEMText[] texts)
		{
			_texts = texts.ToArray();
			_dems = dems.ToArray();
			// Slot 0 is reserved for "no label", so findLabel maps null to column 0 and real
			// labels start at 1.
			_secLabels = (new string[] { null }).Concat(securityLabelIds.Where(x => x != null).Distinct()).ToArray();
		}


		public DEMText[] Build()
		{
			// Bit i is set when text i is partial; every _map cell uses the same bit layout, so
			// masking with this splits base texts from partial ones.
			_partial = 0;

			for (int i = 0; i < _texts.Length; i++)
			{
				if (_texts[i].Partial)
				{
					_partial = _partial | 1L << i;
				}
			}


			if (_partial == 0)
			{
				return _texts;
			}

			// Each mechanism gives one row for its type, written "@" plus the type name, and one
			// row for its TextId when that is set; row 0 is the null slot, as for labels.
			_demsIds = (new string[] { null }).Concat(_dems.SelectMany(d => new string[] { "@" + d.Type.ToString(), d.TextId }).Where(x => x != null).Distinct()).ToArray();


			_lookupLabel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			_lookupDem = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			for (int i = 1; i < _demsIds.Length; i++)
			{
				_lookupDem[_demsIds[i]] = i;
			}

			for (int i = 1; i < _secLabels.Length; i++)
			{
				_lookupLabel[_secLabels[i]] = i;
			}



			_map = new long[_demsIds.Length, _secLabels.Length];

			foreach (var d in _dems)
			{
				int[] rowIndices = new int[]
				{
					d.TextId == null ? -1 : findDem(d.TextId),
					findDem("@" + d.Type.ToString()),
				}
				.Where(x => x != -1)
				.ToArray();

				for (int i = 0; i < _secLabels.Length; i++)
				{
					string col = _secLabels[i];
					// Keys run from most to least specific. For TextId X, type T and label L they
					// are "X/L", "X", "@T/L", "@T", then the empty key; for the null-label column
					// the first key is "X/".
					foreach (var key in new string[] { d.TextId + "/" + col, d.TextId, "@" + d.Type.ToString() + "/" + col, "@" + d.Type.ToString(), string.Empty })
					{
						if (key != null)
						{
							for (int ti = 0; ti < _texts.Length; ti++)
							{
								var text = _texts[ti];

								if (!text.Partial)
								{
									// A text may list several ids separated by comma or semicolon.
									// A null or empty TextId yields the empty id, which matches
									// the empty key and so acts as the fallback.
									foreach (var textId in (text.TextId ?? string.Empty).Split(',', ';'))
									{
										if (StringComparer.OrdinalIgnoreCase.Compare(textId ?? string.Empty, key) == 0 || textId.EndsWith("/") && key.StartsWith(textId, StringComparison.OrdinalIgnoreCase))
										{
											foreach (var row in rowIndices)
											{
												// Only an empty cell is written, so the first match
												// in key order, then text order, wins and leaves one
												// base bit; a later mechanism sharing the type row
												// cannot replace it.
												if (_map[row, i] == 0)
													_map[row, i] = 1L << ti;
											}
										}
									}

								}
							}
						}
					}
				}
			}



			for (int i = 0; i < _texts.Length; i++)
			{
				var text = _texts[i];

				if (text.Partial)
				{
					foreach (var c in expand(text.TextId))
					{
						// A partial text only layers onto cells that already have a base text.
						if (_map[c.Row, c.Col] != 0)
						{
							_map[c.Row, c.Col] |= 1L << i;
						}
					}
				}
			}





			List<DEMText> final = new List<DEMText>();

			for (int pass = 0; pass <= 2; pass++)
			{
				Dictionary<long, HashSet<Coord>> combos = new Dictionary<long, HashSet<Coord>>();

				for (int i = 0; i < _demsIds.Length; i++)
				{
					if ((pass == 0 && _demsIds[i] != null && _demsIds[i].StartsWith("@")) || 
						(pass == 1 && _demsIds[i] != null && !_demsIds[i].StartsWith("@")) ||
						(pass == 2 && _demsIds[i] == null))
					{					
						// Column 0 is skipped, so only cells with a real label and at least one
						// partial bit are grouped by identical mask.
						for (int j = 1; j < _secLabels.Length; j++)
						{
							if ((_map[i, j] & _partial) != 0)
							{
								var set = _map[i, j];

								HashSet<Coord> se;
								if (!combos.TryGetValue(set, out se))
								{
									combos[set] = se = new HashSet<Coord>();
								}

								se.Add(new Coord(i, j));
							}
						}
					}
				}


				foreach (var kv in combos)
				{
					final.Add(combine(kv.Value, kv.Key));
				}
			}


			final.AddRange(_texts.Where(x => !x.Partial));

			return final.ToArray();
		}


		/// <summary>
		/// TextId joins "rowId/label" for each cell with ";", the body is a deep copy of the base
		/// text, and partial texts are then applied in ascending index order. For example, with
		/// _partial 0b1001 and v 0b1101, text 2 is copied, then texts 0 and 3 are applied.
		/// </summary>
		private DEMText combine(HashSet<Coord> rc, long v)
		{
			var textId = new StringBuilder();

			foreach (var kv in rc)
			{
				if (textId.Length > 0)
				{
					textId.Append(";");
				}
				textId.Append(_demsIds[kv.Row] + "/" + _secLabels[kv.Col]);
			}



			DEMText final = null;
			long vv = v;
			v &= ~_partial;

			for (int i = 0; v > 0; i++)
			{
				if ((v & 1) != 0)
				{
					final = (DEMText)_texts[i].DeepCopy();
				}

				v >>= 1;
			}

			final.TextId = textId.ToString();

			v = vv;
			v &= _partial;


			for (int i = 0; v > 0; i++)
			{
				if ((v & 1) != 0)
				{
					final.ApplyPartial(_texts[i]);
				}

				v >>= 1;
			}

			return final;
		}


		private string toText(long v)
		{
			var sb = new StringBuilder();
			long vv = v;
			v &= ~_partial;
			for (int i = 0; v > 0; i++)
			{
				if ((v & 1) != 0)
				{
					if (sb.Length != 0)
					{
						sb.AppendLine(" + ");
					}

					sb.Append(_texts[i].ToString() + " + ");
				}

				v >>= 1;
			}


			v = vv;
			v &= _partial;
			for (int i = 0; v > 0; i++)
			{
				if ((v & 1) != 0)
				{
					if (sb.Length != 0)
					{
						sb.AppendLine(" + ");
					}

					sb.Append(_texts[i].ToString());
				}

				v >>= 1;
			}

			return sb.ToString();
		}

		private int findLabel(string label)
		{
			if (label == null)
			{
				return 0;
			}

			int res;
			if (!_lookupLabel.TryGetValue(label, out res))
			{
				res = -1;
			}

			return res;
		}



		private int findDem(string dem)
		{
			if (dem == null)
			{
				return 0;
			}

			int res;
			if (!_lookupDem.TryGetValue(dem, out res))
			{
				res = -1;
			}

			return res;
		}

		private Coord[] expand(string list)
		{
			var items = (list ?? string.Empty).Split(',', ';');

			if (items.Length == 0)
			{
				items = new string[] { "*" };
			}



			HashSet<Coord> ii = new HashSet<Coord>();
			foreach (var item in items)
			{
				if (item == "*" || item == "")
				{
					ii.UnionWith(Enumerable.Range(0, _demsIds.Length).SelectMany(row => Enumerable.Range(0, _secLabels.Length), (row, col) => new Coord(row, col)));
				}
				else if (!item.Contains("/"))
				{
					int row = findDem(item);
					if (row >= 0)
					{
						ii.UnionWith(Enumerable.Range(0, _secLabels.Length).Select(x => new Coord(row, x)));
					}
				}
				else if (item.StartsWith("*/"))
				{
					int col = findLabel(item.Substring(2));

					if (col >= 0)
					{
						ii.UnionWith(Enumerable.Range(0, _demsIds.Length).Select(x => new Coord(x, col)));
					}
				}
				else if (item.StartsWith("/"))
				{
					int col = findLabel(item.Substring(1));

					if (col >= 0)
					{
						ii.UnionWith(Enumerable.Range(0, _demsIds.Length).Where(x => _demsIds[x] != null && _demsIds[x].StartsWith("@")).Select(x => new Coord(x, col)));
					}
				}
				else
				{
					int row = findDem(item.Split('/')[0]);
					int col = findLabel(item.Split('/')[1]);

					if (row >= 0 && col >= 0)
					{
						ii.Add(new Coord(row, col));
					}
				}
			}

			return ii.ToArray();
		}

		private struct Coord
		{
			public Coord(int row, int col)
			{
				Row = (short)row;
				Col = (short)col;
			}


			public short Row;
			public short Col;

			public override string ToString()
			{
				return $"({Row};{Col})";
			}
		}

		private string[] _secLabels;
		private string[] _demsIds;
		private Dictionary<string, int> _lookupLabel;
		private Dictionary<string, int> _lookupDem;

		private DEMText[] _texts;
		private DataExchangeMechanism[] _dems;

		private long[,] _map;
		private long _partial;
	}
}
