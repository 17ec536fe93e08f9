/*
 * Builds DataTables in memory: an inner join of two tables on matching key columns, and two-column
 * id/text tables read from an XML dataset file, a dictionary or an array of rows. The two simpler
 * Join overloads wrap their single key column into one-element arrays and pass them to the array
 * overload. That overload does the join through a DataRelation between copies of both tables
 * inside a temporary DataSet.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Specialized;

namespace WebDedip_vASP
{
	/// <summary>
	/// Summary description for SQLOps.
	/// </summary>
	public class SQLOps
	{
		#region Join
		public static DataTable Join( string joinedTableName, 
									  DataTable First,
									  DataTable Second,
									  DataColumn FJC,
									  DataColumn SJC )
		{
			return SQLOps.Join(joinedTableName, First, Second, 
							   new DataColumn[] {FJC}, 
							   new DataColumn[] {SJC});
		}

		public static DataTable Join( string joinedTableName, 
									  DataTable First,
									  DataTable Second,
									  string FJC,
									  string SJC )
		{
			return SQLOps.Join(joinedTableName, First, Second, 
							   new DataColumn[] {First.Columns[FJC]}, 
							   new DataColumn[] {Second.Columns[SJC]});
		}

		public static DataTable Join( string joinedTableName, 
									  DataTable First,
									  DataTable Second,
									  DataColumn[] FJC,
									  DataColumn[] SJC )
		{
			DataTable joinedTable = new DataTable(joinedTableName);
			using (DataSet joinDs = new DataSet())
			{
				// Copies are added because a table that already belongs to another DataSet cannot
				// be added here, and the relation then never touches the caller's tables.
				joinDs.Tables.AddRange(new DataTable[] { First.Copy(), Second.Copy() });
            
				DataColumn[] parentcolumns = new DataColumn[FJC.Length];
				// Keys arrive as columns of the original tables, so they are matched by name to
				// the copies, since a relation must use columns of tables in the same DataSet;
				// FJC[i] is paired with SJC[i].
				for(int i=0; i<parentcolumns.Length; i++) parentcolumns[i] = joinDs.Tables[0].Columns[FJC[i].ColumnName]; 
            
				DataColumn[] childcolumns = new DataColumn[SJC.Length];
				for(int i=0; i<childcolumns.Length; i++) childcolumns[i] = joinDs.Tables[1].Columns[SJC[i].ColumnName];

				// With createConstraints false no unique or foreign-key constraint is added, so
				// duplicate parent keys and child rows without a parent are allowed.
				DataRelation relation = new DataRelation(String.Empty, 
														 parentcolumns, 
														 childcolumns, 
														 false );
				joinDs.Relations.Add(relation);
				
				// Example: First (Id, Name) and Second (Id, Qty) give the joined columns Id, Name,
				// Id_Second, Qty; each row is First's values followed by Second's, in column
				// order.
				for(int i = 0; i < First.Columns.Count; i++)
					joinedTable.Columns.Add(First.Columns[i].ColumnName, First.Columns[i].DataType);
				for(int i = 0; i < Second.Columns.Count; i++)
				{
					if(!joinedTable.Columns.Contains(Second.Columns[i].ColumnName))
						joinedTable.Columns.Add(Second.Columns[i].ColumnName, Second.Columns[i].DataType);
					else
						joinedTable.Columns.Add(Second.Columns[i].ColumnName + "_Second", Second.Columns[i].DataType);
				}
				joinedTable.BeginLoadData();
				// Parents with no matching child add nothing, which makes this an inner join.
				// Example: parent (1,"a") with children (1,5) and (1,7) yields (1,"a",1,5) and
				// (1,"a",1,7).
				foreach(DataRow parent in joinDs.Tables[0].Rows)
				{
					DataRow[] children = parent.GetChildRows(relation);
					if(children != null && children.Length > 0)
					{
						object[] parentArray = parent.ItemArray;
						foreach (DataRow child in children )
						{
							object[] cArr  = child.ItemArray;
							object[] joinArray = new object[parentArray.Length +
															cArr.Length];
							Array.Copy(parentArray, 0, joinArray, 0, 
							parentArray.Length);
							Array.Copy(cArr, 0, joinArray, parentArray.Length, 
							cArr.Length);
							// The joined table has no primary key, so each call adds a new row;
							// true marks it Unchanged.
							joinedTable.LoadDataRow(joinArray, true);
						}
					}
				}
				joinedTable.EndLoadData();
			}
			return joinedTable;
		}
		#endregion

		// Get DataTable from DataSource
		public static DataTable GetDataTable(string dsPath, int tableIndex)
		{
			DataSet tmpDS = new DataSet();
			// ReadSchema takes the column types from the schema written inline in the file; a
			// tableIndex outside the table count throws.
			tmpDS.ReadXml(dsPath, XmlReadMode.ReadSchema);
			return tmpDS.Tables[tableIndex];
		}
		// SelectList is the forward lookup for the option list
		public static DataTable GetDataTable(HybridDictionary list, string tableName, string firstColumn, string secondColumn)
		{
			DataTable dataTable = new DataTable(tableName);
			
			dataTable.Columns.Add( new DataColumn( firstColumn, typeof(System.Int32)) );
			dataTable.Columns.Add( new DataColumn( secondColumn, typeof(System.String)) );
			
			foreach( DictionaryEntry option in list )
			{
				DataRow dRow = dataTable.NewRow();
			
				// Keys must be boxed ints and values strings, otherwise the cast throws; rows
				// follow the dictionary's enumeration order.
				dRow[firstColumn] = (int)option.Key;
				dRow[secondColumn] = (string)option.Value;
				
				dataTable.Rows.Add(dRow);
			}

			return dataTable;
		}

		// SelectList is the forward lookup for the option list
		public static DataTable GetDataTable(DataRow[] rows, string tableName, string firstColumn, string secondColumn)
		{
			DataTable dataTable = new DataTable(tableName);
			
			dataTable.Columns.Add( new DataColumn( firstColumn, typeof(int)) );
			dataTable.Columns.Add( new DataColumn( secondColumn, typeof(string)) );

			foreach( DataRow row in rows )
			{
				DataRow dRow = dataTable.NewRow();
														
				// Values are read by position, so column 0 must hold an int and column 1 a string;
				// a DBNull in either makes the cast throw.
				dRow[firstColumn] = (int)row[0];
				dRow[secondColumn] = (string)row[1];
				
				dataTable.Rows.Add(dRow);
			}

			return dataTable;
		}


	}
}
