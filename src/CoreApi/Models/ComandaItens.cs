/*
 * Reads and writes the items of a comanda in a Firebird database, choosing between two table
 * layouts (TB_PVENDA_DAVPED_ITENS or COMANDA_ITENS) from Program.AppConfiguration.Sistema. Items
 * loaded by CarregaItensComanda come back through ReadAllAsync with FlagNovo set to "N" by the
 * full constructor. InsereTodosItensComanda then writes only the items not marked "N" and
 * renumbers them after the existing ones. The remaining methods delete all items of a comanda,
 * move items to another comanda inside a caller's transaction, or change the kitchen delivery
 * status (STATUS_COZ and OBS_ENTREGA) of one item or of every waiting item. Each method except the
 * transfer and a transaction-bound insert opens and disposes its own Conn.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using CoreApi.Connector;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;

namespace CoreApi.Models;

public class ComandaItens
{
	/// <summary>
	/// Pasted verbatim into the SQL of AtualizaStatusEntregaTodos as the right side of an IN, so it
	/// must stay a complete parenthesised list of quoted literals.
	/// </summary>
	public const string StatusCozAguardandoEntrega = "('Pronto', 'Nao Entregue')";

	public int IdComanda { get; set; }
	/// <summary>
	/// Sequence number of the item within its comanda (movincr or ite_nr_seq_item), and the value
	/// Produto_id_ref points at.
	/// </summary>
	public int Ordem { get; set; }
	public long Produto_id { get; set; }
	public string Descricao { get; set; }
	public float Quantidade { get; set; }
	public float ValorUnitario { get; set; }
	public float Desconto { get; set; }
	public float ValorTotal { get; set; }
	public string Cancelado { get; set; }
	public string Observacao { get; set; }
	public string Impresso { get; set; }
	/// <summary>
	/// "N" marks an item already stored; the parameterless constructor leaves this null, and
	/// InsereTodosItensComanda inserts every item whose value is not exactly "N".
	/// </summary>
	public string FlagNovo { get; set; }
	/// <summary>
	/// Holds the Ordem of another item of the same comanda; an item whose value equals its own
	/// Ordem is the one later items refer to, and 0 means no reference.
	/// </summary>
	public int Produto_id_ref { get; set; }
	public string Ite_md5 { get; set; }
	public int LocalEstoque { get; set; }
	public int IdAtendente { get; set; }
	public string NomeAtendente { get; set; }
	public string Hora { get; set; }
	public int CmdImpGrupo { get; set; }
	public string StatusCoz { get; set; }
	public string ObsEntrega { get; set; }

	public ComandaItens()
	{
	}


	/// <summary>
	/// Every item built here gets FlagNovo "N", so rows loaded from the database are never inserted
	/// again by InsereTodosItensComanda.
	/// </summary>
	public ComandaItens(
		int idComanda,
		int ordem,
		long produto_id,
		string descricao,
		float quantidade,
		float valorUnitario,
		float desconto,
		float valorTotal,
		string cancelado,
		string observacao,
		string impresso,
		int produto_id_ref,
		string ite_md5,
		int localEstoque = 0,
		int idAtendente = 0,
		string nomeAtendente = null,
		string hora = null,
		int cmdImpGrupo = 0,
		string statusCoz = null,
		string obsEntrega = null)
	{
		IdComanda = idComanda;
		Ordem = ordem;
		Produto_id = produto_id;
		Descricao = descricao;
		Quantidade = quantidade;
		ValorUnitario = valorUnitario;
		Desconto = desconto;
		ValorTotal = valorTotal;
		Cancelado = cancelado;
		Observacao = observacao;
		Impresso = impresso;
		FlagNovo = "N";
		Produto_id_ref = produto_id_ref;
		Ite_md5 = ite_md5;
		LocalEstoque = localEstoque;
		IdAtendente = idAtendente;
		NomeAtendente = nomeAtendente;
		Hora = hora;
		CmdImpGrupo = cmdImpGrupo;
		StatusCoz = statusCoz;
		ObsEntrega = obsEntrega;
	}
	
	/// <summary>
	/// With fbT null the inserts commit on a private connection; otherwise they run on the
	/// transaction's connection and commit or roll back with the caller.
	/// </summary>
	public async Task InsereTodosItensComanda(ComandaItens[] comandaItens, FbTransaction fbT)
	{
		// Sem transação do chamador, usa (e fecha ao final) uma conexão própria
		using Conn propria = fbT == null ? new Conn() : null;
		// Only the connection created here sits in a using block; a Conn wrapping the
		// transaction's connection is left for the caller to close.
		Conn conn = propria ?? new Conn { fbConnection = fbT.Connection};
		propria?.fbConnection.Open();
		using var cmdFb = conn.fbConnection.CreateCommand();
		cmdFb.CommandType = System.Data.CommandType.Text;
		cmdFb.Connection = conn.fbConnection;
		cmdFb.Transaction = fbT;
		
		var ordem = 0;
		var produto_id_ref = 0;
		
		switch (Program.AppConfiguration.Sistema)
		{
			// Only for Sistema 4 does numbering start after the highest movincr already stored;
			// coalesce returns 0 for an empty comanda, so the cast never sees null. The item at
			// index 0 supplies the comanda id, so an empty array throws here.
			case 4:
				cmdFb.CommandText = "select coalesce(max(movincr),0) from COMANDA_ITENS where cmd_id = @idCmd ";
				cmdFb.Parameters.Clear();
				cmdFb.Parameters.AddWithValue("@idCmd", comandaItens[0].IdComanda);
				ordem = (Int32) await cmdFb.ExecuteScalarAsync();
				break;
		}
		
		switch(Program.AppConfiguration.Sistema)
		{
			case 1:
			case 3:
				// Sistemas 1 and 3 write the same @total into both the subtotal and the total
				// column; Desconto and Descricao are not stored by either insert.
				cmdFb.CommandText = "insert into TB_PVENDA_DAVPED_ITENS (pre_id,ite_nr_seq_item,pro_id,pre_tab_prec_utilizada,ite_qtd_item,ite_vlr_unit,ite_sub_total_item,ite_vlr_total_item,ite_flag_c,ite_observacao,ite_impresso,pro_id_ref) VALUES (@id,@ordem,@idproduto,'C',@quantidade,@valor_unitario,@total,@total,@cancelado,@observacao,@impresso,@idprodutoref);";
				break;
			default:
				// Every item inserted here starts with STATUS_COZ 'Enviado', the status the
				// delivery methods below later move forward.
				cmdFb.CommandText = "insert into COMANDA_ITENS (cmd_id,movincr,codipro,quant,preco_un,valor_total,flag_c,observacao,flag_i,movincr_ref, local_estoque, vdd_codigo, hora, cmd_imp_grupo, status_coz) VALUES (@id,@ordem,@idproduto,@quantidade,@valor_unitario,@total,@cancelado,@observacao,@impresso,@idprodutoref,@idlocalestoque,@idatendente,@hora,@cmd_imp_grupo,'Enviado'); ";
				break;
		}		
		
		cmdFb.Parameters.Clear();
		cmdFb.Parameters.Add("@id", FbDbType.Integer);
		cmdFb.Parameters.Add("@idproduto", FbDbType.BigInt);
		cmdFb.Parameters.Add("@quantidade", FbDbType.Numeric);
		cmdFb.Parameters.Add("@valor_unitario", FbDbType.Numeric);
		cmdFb.Parameters.Add("@total", FbDbType.Numeric);
		cmdFb.Parameters.Add("@cancelado", FbDbType.VarChar);
		cmdFb.Parameters.Add("@observacao", FbDbType.VarChar);
		cmdFb.Parameters.Add("@ordem", FbDbType.Integer);
		cmdFb.Parameters.Add("@impresso", FbDbType.VarChar);
		cmdFb.Parameters.Add("@idprodutoref", FbDbType.VarChar);
		
		// Sistema 1 skips the four extra parameters; Sistema 3 adds them although its insert text
		// never names them.
		switch(Program.AppConfiguration.Sistema)
		{
			case 1:
				break;
			default:
				cmdFb.Parameters.Add("@idlocalestoque", FbDbType.Integer);
				cmdFb.Parameters.Add("@idatendente", FbDbType.Integer);
				cmdFb.Parameters.Add("@hora", FbDbType.Time);
				cmdFb.Parameters.Add("@cmd_imp_grupo", FbDbType.Integer);
				break;
		}		

		foreach (ComandaItens cmdi in comandaItens)
		{
			// An already stored item is not written, but its Ordem becomes the current counter, so
			// new items that follow it continue from its number. Example: stored items 1 and 2,
			// then two new items: they are inserted as 3 and 4.
			if (cmdi.FlagNovo == "N")
			{
				ordem = cmdi.Ordem;
				continue;
			}
			
			// The item's own Ordem is ignored for the insert; it is only compared with
			// Produto_id_ref to find the item that others reference.
			cmdFb.Parameters["@ordem"].Value = ++ordem;
			// Remembers the new number of the latest self-referencing item. Example: an item with
			// Ordem 7 and Produto_id_ref 7 is inserted as 3, and a following item with
			// Produto_id_ref 7 is stored with reference 3.
			if (cmdi.Produto_id_ref == cmdi.Ordem)
				produto_id_ref = ordem;
				
			cmdFb.Parameters["@id"].Value = cmdi.IdComanda;
			cmdFb.Parameters["@idproduto"].Value = cmdi.Produto_id;
			cmdFb.Parameters["@quantidade"].Value = cmdi.Quantidade;
			cmdFb.Parameters["@valor_unitario"].Value = cmdi.ValorUnitario;
			cmdFb.Parameters["@total"].Value = cmdi.ValorTotal;
			cmdFb.Parameters["@cancelado"].Value = cmdi.Cancelado;
			cmdFb.Parameters["@observacao"].Value = cmdi.Observacao;
			cmdFb.Parameters["@impresso"].Value = cmdi.Impresso;
			
			// Every non-zero reference gets the number of the latest self-referencing item,
			// whatever Ordem it pointed to.
			if (cmdi.Produto_id_ref == 0)
				cmdFb.Parameters["@idprodutoref"].Value = DBNull.Value;
			else
				cmdFb.Parameters["@idprodutoref"].Value = produto_id_ref;
			
			switch(Program.AppConfiguration.Sistema)
			{
				case 1:
					break;
				default:
					// Zero in LocalEstoque, IdAtendente or CmdImpGrupo is stored as NULL rather
					// than 0.
					if (cmdi.LocalEstoque == 0)
						cmdFb.Parameters["@idlocalestoque"].Value = DBNull.Value;
					else
						cmdFb.Parameters["@idlocalestoque"].Value = cmdi.LocalEstoque;
					
					if (cmdi.IdAtendente == 0)
						cmdFb.Parameters["@idatendente"].Value = DBNull.Value;
					else
						cmdFb.Parameters["@idatendente"].Value = cmdi.IdAtendente;

					// The stored time is the server clock at insert time; the item's Hora property
					// is not used.
					cmdFb.Parameters["@hora"].Value = DateTime.Now.ToString("HH:mm:ss");
					
					if (cmdi.CmdImpGrupo == 0)
						cmdFb.Parameters["@cmd_imp_grupo"].Value = DBNull.Value;
					else
						cmdFb.Parameters["@cmd_imp_grupo"].Value = cmdi.CmdImpGrupo;
					break;
			}

			await cmdFb.ExecuteNonQueryAsync();
			// Logs each inserted item with its new sequence number and a JSON dump of the whole
			// object.
			Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Comanda ID[" + cmdi.IdComanda + "]" + " - Inseriu Item [" + ordem + "]" + " - " + JsonConvert.SerializeObject(cmdi));
		}
	}

	/// <summary>
	/// Removes every item of the comanda in one statement, outside any transaction, on its own
	/// connection.
	/// </summary>
	public async Task ExcluiTodosItensComanda(int id)
	{
		Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Excluindo TODOS os itens Comanda ID[" + id + "]");
		
		using var conn = new Conn();
		using var cmdFb = conn.fbConnection.CreateCommand();
		switch(Program.AppConfiguration.Sistema)
		{
			case 1:
			case 3:
				cmdFb.CommandText = "DELETE FROM TB_PVENDA_DAVPED_ITENS WHERE pre_id = @id; ";
				break;
			default:
				cmdFb.CommandText = "DELETE FROM COMANDA_ITENS WHERE cmd_id = @id; ";
				break;
		}

		cmdFb.CommandType = System.Data.CommandType.Text;
		cmdFb.Connection = conn.fbConnection;

		cmdFb.Parameters.Clear();
		cmdFb.Parameters.AddWithValue("@id", id);

		conn.fbConnection.Open();
        
		await cmdFb.ExecuteNonQueryAsync();
    }
	
	/// <summary>
	/// Moves the given items from comanda idComandaOld to each item's IdComanda and Ordem. fbT must
	/// not be null, since its connection is used directly, and the updates commit only with the
	/// caller's transaction.
	/// </summary>
	public async Task TransfereTodosItensComanda(ComandaItens[] comandaItens, FbTransaction fbT, int idComandaOld)
	{
		Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " TRANSFERINDO TODOS os itens Comanda Anterior ID[" + idComandaOld + "]");
		
		Conn conn = new Conn { fbConnection = fbT.Connection};
		using var cmdFb = conn.fbConnection.CreateCommand();
		cmdFb.CommandType = System.Data.CommandType.Text;
		cmdFb.Connection = conn.fbConnection;
		cmdFb.Transaction = fbT;
		
		// This always targets TB_PVENDA_DAVPED_ITENS, whatever the Sistema setting.
		cmdFb.CommandText = "UPDATE TB_PVENDA_DAVPED_ITENS set pre_id = @id, ite_nr_seq_item = @ordem,pro_id_ref = @idprodutoref WHERE pre_id = @idOld and ite_nr_seq_item = @ordemOld";
		cmdFb.Parameters.Clear();
		cmdFb.Parameters.Add("@id", FbDbType.Integer);
		cmdFb.Parameters.Add("@idOld", FbDbType.Integer);
		cmdFb.Parameters.Add("@ordemOld", FbDbType.VarChar);
		cmdFb.Parameters.Add("@ordem", FbDbType.Integer);
		cmdFb.Parameters.Add("@idprodutoref", FbDbType.Integer);

		foreach (ComandaItens cmdi in comandaItens)
		{
			cmdFb.Parameters["@id"].Value = cmdi.IdComanda;
			cmdFb.Parameters["@idOld"].Value = idComandaOld;
			cmdFb.Parameters["@ordem"].Value = cmdi.Ordem;
			// Observacao carries the item's old sequence number here; Convert.ToInt32 gives 0 for
			// null and throws on text that is not an integer.
			cmdFb.Parameters["@ordemOld"].Value = Convert.ToInt32(cmdi.Observacao);
			
			// Unlike the insert, the reference is written as given, so it must already match the
			// new numbering.
			if (cmdi.Produto_id_ref == 0)
				cmdFb.Parameters["@idprodutoref"].Value = DBNull.Value;
			else
				cmdFb.Parameters["@idprodutoref"].Value = cmdi.Produto_id_ref;
			
			await cmdFb.ExecuteNonQueryAsync();
			Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Transferiu Item [" + JsonConvert.SerializeObject(cmdi) + "] Comanda Anterior ID[" + idComandaOld + "] Para ID[" + cmdi.IdComanda + "]");
		}

	}
	
	/// <summary>
	/// Returns the comanda's items ordered by sequence, built by ReadAllAsync, which maps columns
	/// by position.
	/// </summary>
	public async Task<IEnumerable<ComandaItens>> CarregaItensComanda(int id)
	{
		Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " Carregando Itens Comanda ID[" + id + "]");
		
        using var conn = new Conn();
		using var cmdFb = conn.fbConnection.CreateCommand();
		switch(Program.AppConfiguration.Sistema)
		{
			case 1:
			case 3:
				// For a pro_id longer than six characters whose first character is '2', the
				// product is looked up by characters two to five plus the digit from
				// sp_digito_ean13; other ids join as they are. The constant columns keep the same
				// positions as the other layout.
				cmdFb.CommandText = "SELECT I.PRE_ID,I.ITE_NR_SEQ_ITEM,I.PRO_ID,P.PRO_DESCRICAO,I.ITE_QTD_ITEM,I.ITE_VLR_UNIT,I.ITE_DESCONTO_ITEM,I.ITE_VLR_TOTAL_ITEM,I.ITE_FLAG_C, I.ITE_OBSERVACAO, I.ITE_IMPRESSO,I.PRO_ID_REF,I.ITE_MD5,0 as local_estoque,0 as vdd_codigo,'' as nomeatendente,'' as hora, 0 AS cmd_imp_grupo FROM TB_PVENDA_DAVPED_ITENS I left join TB_PRODUTOS P on p.pro_id = CASE WHEN char_length(i.pro_id)>6 AND SUBSTRING(i.pro_id FROM 1 FOR 1)='2' THEN (Trim(SUBSTRING(i.pro_id FROM 2 FOR 4)) || (SELECT trim(po_digito) FROM sp_digito_ean13(Trim(SUBSTRING(i.pro_id FROM 2 FOR 4))))) ELSE i.pro_id END  WHERE pre_id = @id order by I.ITE_NR_SEQ_ITEM;";
				break;
			default:
				// The column order must match the constructor argument order read in ReadAllAsync;
				// the inner join drops items whose product is missing from PRODUTOS.
				cmdFb.CommandText = "SELECT C.CMD_ID,C.MOVINCR,C.CODIPRO,P.descricao,C.QUANT,C.PRECO_UN,C.DESCONTO,C.VALOR_TOTAL,C.FLAG_C,C.OBSERVACAO,C.FLAG_I, C.MOVINCR_REF,C.MD5,C.LOCAL_ESTOQUE,C.VDD_CODIGO,V.VDD_NOME,C.HORA,C.CMD_IMP_GRUPO,C.STATUS_COZ,C.OBS_ENTREGA FROM COMANDA_ITENS C " +
					" inner join PRODUTOS P on P.codipro = C.codipro " +
					" left join VENDEDORES V on V.vdd_codigo = C.VDD_CODIGO " +
					" WHERE cmd_id = @id ORDER BY C.MOVINCR ;";
				break;
		}

		cmdFb.CommandType = System.Data.CommandType.Text;
		cmdFb.Connection = conn.fbConnection;

		cmdFb.Parameters.Clear();
		cmdFb.Parameters.AddWithValue("@id", id);

		conn.fbConnection.Open();
        
		using DbDataReader reader = await cmdFb.ExecuteReaderAsync();
		return await ReadAllAsync(reader);
    }
	
	/// <summary>
	/// Sets the delivery status of one item, located by comanda id and movincr; a null status
	/// throws at the first Equals.
	/// </summary>
	public async Task AtualizaStatusEntrega(int idComanda, int idItem, string status, string obsEntrega)
	{
        using var conn = new Conn();
		using var cmdFb = conn.fbConnection.CreateCommand();
		cmdFb.CommandType = System.Data.CommandType.Text;
		cmdFb.Connection = conn.fbConnection;
		
		conn.fbConnection.Open();
		
		// Monta o status a ser gravado: garçom pediu "Balcao"
		// Grava no campo OBS_ENTREGA o texto "Retirado no balcão" + observação anterior (se existir)
		// Grava no STATUS_COZ o status "Entregue"
		var statusGravar = status;
		var obsGravar = obsEntrega;
		// "Balcao" is never stored as a status; it becomes "Entregue", and the old observation is
		// read first so it is kept. Example: an old value of "Mesa errada" becomes "Retirado no
		// balcão (antes: Mesa errada)".
		if (status.Equals("Balcao"))
		{
			statusGravar = "Entregue";
			
			cmdFb.CommandText = "SELECT OBS_ENTREGA FROM COMANDA_ITENS WHERE cmd_id = @id AND movincr = @item;";
			cmdFb.Parameters.Clear();
			cmdFb.Parameters.AddWithValue("@id", idComanda);
			cmdFb.Parameters.AddWithValue("@item", idItem);
			
			object obsAnterior = await cmdFb.ExecuteScalarAsync();
			string obsAntStr = (obsAnterior == null || obsAnterior == DBNull.Value) ? null : obsAnterior.ToString();
			
			obsGravar = string.IsNullOrWhiteSpace(obsAntStr)
				? "Retirado no balcão"
				: "Retirado no balcão (antes: " + obsAntStr + ")";
		}
		else if (status.Equals("Entregue"))
		{
			// Marking an item as delivered clears any earlier delivery observation.
			obsGravar = null;
		}
		
		cmdFb.CommandText = "UPDATE COMANDA_ITENS SET STATUS_COZ = @status, OBS_ENTREGA = @obs WHERE cmd_id = @id AND movincr = @item;";
		cmdFb.Parameters.Clear();
		cmdFb.Parameters.AddWithValue("@status", statusGravar);
		cmdFb.Parameters.Add("@obs", FbDbType.VarChar);
		// Null and empty observations are both stored as NULL.
		cmdFb.Parameters["@obs"].Value = string.IsNullOrEmpty(obsGravar) ? (object)DBNull.Value : obsGravar;
		cmdFb.Parameters.AddWithValue("@id", idComanda);
		cmdFb.Parameters.AddWithValue("@item", idItem);
		
		await cmdFb.ExecuteNonQueryAsync();
	}
	
	/// <summary>
	/// Atualiza o status em todos os itens de uma comanda que estão em status Pronto ou Nao Entregue,
	/// marcando todos de uma vez como Entregue ou Nao Entregue.
	/// </summary>
	public async Task AtualizaStatusEntregaTodos(int idComanda, string acao, string obsEntrega)
	{
		// acao pode ser "Entregar" ou "NaoEntregue"
		var statusGravar = acao.Equals("Entregar") ? "Entregue" : "Nao Entregue";
		// Any acao other than "Entregar" is treated as not delivered and keeps the given
		// observation.
		var obsGravar = acao.Equals("Entregar") ? null : obsEntrega;
		
        using var conn = new Conn();
		using var cmdFb = conn.fbConnection.CreateCommand();
		cmdFb.CommandType = System.Data.CommandType.Text;
		cmdFb.Connection = conn.fbConnection;
		
		// Atualiza apenas os itens em Pronto ou Nao Entregue (não toca em itens em cozinha/preparo/entregue)
		cmdFb.CommandText = "UPDATE COMANDA_ITENS SET STATUS_COZ = @status, OBS_ENTREGA = @obs WHERE cmd_id = @id AND STATUS_COZ IN " + StatusCozAguardandoEntrega + ";";

		cmdFb.Parameters.Clear();
		cmdFb.Parameters.AddWithValue("@status", statusGravar);
		cmdFb.Parameters.Add("@obs", FbDbType.VarChar);
		cmdFb.Parameters["@obs"].Value = string.IsNullOrEmpty(obsGravar) ? (object)DBNull.Value : obsGravar;
		cmdFb.Parameters.AddWithValue("@id", idComanda);

		conn.fbConnection.Open();
		await cmdFb.ExecuteNonQueryAsync();
	}

	/// <summary>
	/// Maps each row by column index into the full constructor, so every item returned has FlagNovo
	/// "N"; NULL strings become "" and NULL numbers 0.
	/// </summary>
	private async Task<List<ComandaItens>> ReadAllAsync(DbDataReader reader)
	{
		var comandaItens = new List<ComandaItens>();
		
		using (reader)
		{
			switch(Program.AppConfiguration.Sistema)
			{
				case 1:
				case 3:
					while (await reader.ReadAsync())
					{
						// This layout stores product id and amounts in types read as decimal and
						// double, so the id goes through Convert.ToInt64 and the amounts are
						// narrowed to float.
						comandaItens.Add(new ComandaItens(await reader.GetFieldValueAsync<int>(0),
							await reader.GetFieldValueAsync<int>(1),
							Convert.ToInt64(await reader.GetFieldValueAsync<decimal>(2)),
							(await reader.IsDBNullAsync(3) ? "" : await reader.GetFieldValueAsync<string>(3)),
							(float) await reader.GetFieldValueAsync<double>(4),
							(float) await reader.GetFieldValueAsync<double>(5),
							(await reader.IsDBNullAsync(6) ? 0 : (float) await reader.GetFieldValueAsync<double>(6)),
							(float) await reader.GetFieldValueAsync<double>(7),
							(await reader.IsDBNullAsync(8) ? "" : await reader.GetFieldValueAsync<string>(8)),
							(await reader.IsDBNullAsync(9) ? "" : await reader.GetFieldValueAsync<string>(9)),
							(await reader.IsDBNullAsync(10) ? "" : await reader.GetFieldValueAsync<string>(10)),
							(await reader.IsDBNullAsync(11) ? 0 : await reader.GetFieldValueAsync<int>(11)),
							(await reader.IsDBNullAsync(12) ? "" : await reader.GetFieldValueAsync<string>(12)),
							(await reader.IsDBNullAsync(13) ? 0 : await reader.GetFieldValueAsync<int>(13)),
							(await reader.IsDBNullAsync(14) ? 0 : await reader.GetFieldValueAsync<int>(14)),
							(await reader.IsDBNullAsync(15) ? "" : await reader.GetFieldValueAsync<string>(15)),
							(await reader.IsDBNullAsync(16) ? "" : await reader.GetFieldValueAsync<string>(16)), 
							(await reader.IsDBNullAsync(17) ? 0 : await reader.GetFieldValueAsync<int>(17)),
							null,
							null));
					}
					break;
				default:
					while (await reader.ReadAsync())
					{
						// Here the product id is read as int and widened to long, and the amounts
						// come as decimal.
						comandaItens.Add(new ComandaItens(await reader.GetFieldValueAsync<int>(0),
							await reader.GetFieldValueAsync<int>(1),
							await reader.GetFieldValueAsync<int>(2),
							(await reader.IsDBNullAsync(3) ? "" : await reader.GetFieldValueAsync<string>(3)),
							(float) await reader.GetFieldValueAsync<decimal>(4),
							(float) await reader.GetFieldValueAsync<decimal>(5),
							(await reader.IsDBNullAsync(6) ? 0 : (float) await reader.GetFieldValueAsync<decimal>(6)),
							(float) await reader.GetFieldValueAsync<decimal>(7),
							(await reader.IsDBNullAsync(8) ? "" : await reader.GetFieldValueAsync<string>(8)),
							(await reader.IsDBNullAsync(9) ? "" : await reader.GetFieldValueAsync<string>(9)),
							(await reader.IsDBNullAsync(10) ? "" : await reader.GetFieldValueAsync<string>(10)),
							(await reader.IsDBNullAsync(11) ? 0 : await reader.GetFieldValueAsync<int>(11)),
							(await reader.IsDBNullAsync(12) ? "" : await reader.GetFieldValueAsync<string>(12)),
							(await reader.IsDBNullAsync(13) ? 0 : await reader.GetFieldValueAsync<int>(13)),
							(await reader.IsDBNullAsync(14) ? 0 : await reader.GetFieldValueAsync<int>(14)),
							(await reader.IsDBNullAsync(15) ? "" : await reader.GetFieldValueAsync<string>(15)),
							(await reader.IsDBNullAsync(16) ? "" : await reader.GetFieldValueAsync<string>(16)), 
							(await reader.IsDBNullAsync(17) ? 0 : await reader.GetFieldValueAsync<int>(17)),
							(await reader.IsDBNullAsync(18) ? null : await reader.GetFieldValueAsync<string>(18)),
							(await reader.IsDBNullAsync(19) ? null : await reader.GetFieldValueAsync<string>(19))));
					}
					break;
			}
        }

        return comandaItens;
	}
}
