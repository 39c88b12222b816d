using Dapper;
using CalvaNor.Core.Models;

namespace CalvaNor.Core.Data;

/// <summary>Repositório dos eventos vinculados ao CT-e (cancelamento, CCe).</summary>
public sealed class EventoRepositorio
{
    /// <summary>Registra um evento (autorizado ou rejeitado) e devolve o Id.</summary>
    public int Inserir(EventoArmazenado e)
    {
        using var conn = Db.Abrir();
        // Insert and last_insert_rowid run on the same connection, which is needed because the
        // rowid is tracked per connection.
        return conn.ExecuteScalar<int>(@"
INSERT INTO Eventos (ChaveCte, TipoEvento, NSeq, Protocolo, DataHora, CStat, Motivo, Descricao, XmlProc)
VALUES (@ChaveCte, @TipoEvento, @NSeq, @Protocolo, @DataHora, @CStat, @Motivo, @Descricao, @XmlProc);
SELECT last_insert_rowid();", e);
    }

    /// <summary>Eventos de um CT-e (mais recentes primeiro).</summary>
    public IReadOnlyList<EventoArmazenado> ListarPorChave(string chave)
    {
        using var conn = Db.Abrir();
        return conn.Query<EventoArmazenado>("SELECT * FROM Eventos WHERE ChaveCte=@chave ORDER BY Id DESC", new { chave }).AsList();
    }

    /// <summary>Próximo nSeqEvento para o par CT-e + tipo de evento.</summary>
    public int ProximoNSeq(string chave, string tipo)
    {
        using var conn = Db.Abrir();
        // MAX over no rows gives NULL, which becomes 0, so the first event of a type gets NSeq 1.
        // Two callers reading before either inserts would get the same number.
        var max = conn.ExecuteScalar<int?>("SELECT MAX(NSeq) FROM Eventos WHERE ChaveCte=@chave AND TipoEvento=@tipo", new { chave, tipo }) ?? 0;
        return max + 1;
    }
}
