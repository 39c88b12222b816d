/*
 * Shows a help window with a sidebar and a reading pane. The sidebar has a search box and a tree
 * of articles grouped by category, and the reading pane renders the selected article as formatted
 * rich text. The articles come from AjudaConteudo.Artigos. Each change to the search text rebuilds
 * the tree, and selecting a leaf node renders that node's article. The first leaf is selected when
 * the window is first shown and after each non-empty search. Rendering reads simple line prefixes
 * and ** bold markers, and all fonts come from one cache that is disposed with the form.
 */
using CalvaNor.App.Ui;

namespace CalvaNor.App;

/// <summary>
/// Categoria groups articles in the tree and Titulo labels the leaf node and heads the article.
/// Corpo is parsed line by line, and each leaf node keeps its Artigo in Tag.
/// </summary>
internal sealed record Artigo(string Categoria, string Titulo, string Corpo);

public sealed class AjudaForm : JanelaBase
{
    private readonly TreeView _arvore = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false, ShowLines = false, ShowRootLines = false, FullRowSelect = true, ItemHeight = 26, Indent = 14, BackColor = Color.White, Font = new Font("Segoe UI", 9.5F) };
    private readonly RichTextBox _texto = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ReadOnly = true, BackColor = Color.White, Font = new Font("Segoe UI", 10F), Margin = new Padding(0) };
    private readonly TextBox _busca = new() { BorderStyle = BorderStyle.None };
    // Cada fonte da árvore e do texto é criada uma vez por janela, reusada a cada busca e artigo e liberada ao fechar.
    private readonly Dictionary<(string, float, FontStyle), Font> _fontes = new();
    /// <summary>
    /// Equal name, size and style always return the same Font instance, so repeated renders add no
    /// new fonts.
    /// </summary>
    private Font Fonte(string nome, float tam, FontStyle estilo = FontStyle.Regular)
        => _fontes.TryGetValue((nome, tam, estilo), out var f) ? f : _fontes[(nome, tam, estilo)] = new Font(nome, tam, estilo);

    public AjudaForm()
    {
        Text = "Central de Ajuda — CalvaNor";
        Width = 960; Height = 660;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable; MinimizeBox = true; MaximizeBox = true;
        MinimumSize = new Size(720, 480);
        Font = UiTheme.FonteBase; BackColor = UiTheme.Card;

        var sideBg = Color.FromArgb(246, 248, 251);
        _arvore.BackColor = sideBg;

        // ===== barra lateral = índice dos artigos =====
        var side = new Panel { Dock = DockStyle.Left, Width = 296, BackColor = sideBg, Padding = new Padding(0) };
        var buscaHost = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(14, 12, 14, 8), BackColor = sideBg };
        _busca.PlaceholderText = "Buscar na ajuda…"; _busca.Dock = DockStyle.None;
        // Every keystroke clears and rebuilds the whole tree.
        _busca.TextChanged += (_, _) => MontarArvore(_busca.Text);
        buscaHost.Controls.Add(new CampoHost(_busca, w: 268, h: 34) { Dock = DockStyle.Fill });
        // The Fill tree is added before the Top search host so the search box docks first and the
        // tree fills the space below it.
        side.Controls.Add(_arvore); side.Controls.Add(buscaHost);
        _arvore.AfterSelect += (_, e) => { if (e.Node?.Tag is Artigo a) Renderizar(a); };

        // divisor
        var div = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = UiTheme.Borda };

        // ===== painel de leitura: texto sobre fundo cinza =====
        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(236, 240, 245), Padding = new Padding(16) };
        var reader = new PainelRedondo { Dock = DockStyle.Fill, Padding = new Padding(28, 22, 22, 22) };
        reader.Controls.Add(_texto);
        content.Controls.Add(reader);

        // WinForms docks the last-added control first. Adding the header last gives it the full
        // top width, then the sidebar and divider take the left, and the content fills the rest.
        Controls.Add(content); Controls.Add(div); Controls.Add(side);
        Controls.Add(new CabecalhoForm("Central de Ajuda",
            "Tudo o que você precisa para usar o CalvaNor — passo a passo e os porquês") { Padding = new Padding(0) });

        // Building with an empty filter lists every article, and selecting the first leaf raises
        // AfterSelect, which renders that article.
        Shown += (_, _) => { MontarArvore(""); SelecionarPrimeiro(); };
        Disposed += (_, _) => { foreach (var f in _fontes.Values) f.Dispose(); };
    }

    // ===== índice =====
    private void MontarArvore(string filtro)
    {
        _arvore.BeginUpdate(); _arvore.Nodes.Clear();
        // Matching is a case-insensitive substring test on title or body, for example "Senha "
        // becomes "senha". A null filter is treated as empty.
        filtro = (filtro ?? "").Trim().ToLowerInvariant();
        // Distinct keeps categories in the order they first appear in the article list.
        foreach (var cat in AjudaConteudo.Artigos.Select(a => a.Categoria).Distinct())
        {
            var filhos = AjudaConteudo.Artigos
                .Where(a => a.Categoria == cat && (filtro.Length == 0
                    || a.Titulo.ToLowerInvariant().Contains(filtro) || a.Corpo.ToLowerInvariant().Contains(filtro)))
                .ToList();
            // Categories with no matching article get no node at all.
            if (filhos.Count == 0) continue;
            var no = new TreeNode(cat) { ForeColor = UiTheme.TextoSec, NodeFont = Fonte("Segoe UI Semibold", 8.5F) };
            foreach (var a in filhos)
                no.Nodes.Add(new TreeNode(a.Titulo) { Tag = a, NodeFont = Fonte("Segoe UI", 9.5F), ForeColor = UiTheme.Texto });
            _arvore.Nodes.Add(no); no.Expand();
        }
        _arvore.EndUpdate();
        // After clearing the search, no node is selected, but the reading pane keeps the last
        // rendered article.
        if (filtro.Length > 0) SelecionarPrimeiro();
    }

    private void SelecionarPrimeiro()
    {
        // Only the first category that has children is used. If the tree is empty, nothing is
        // selected and the text stays as it was.
        foreach (TreeNode n in _arvore.Nodes)
            if (n.Nodes.Count > 0) { _arvore.SelectedNode = n.Nodes[0]; return; }
    }

    // ===== renderiza o texto com formatação (marcadores de linha) =====
    private void Renderizar(Artigo a)
    {
        _texto.Clear();
        EscreverLinha(a.Titulo, Fonte("Segoe UI Semibold", 16F), UiTheme.HeaderAzul, espacoAntes: 10);
        // Removing carriage returns lets CRLF bodies split into clean lines. Blank lines become a
        // newline in a 4pt font, which keeps paragraph gaps small.
        foreach (var raw in a.Corpo.Replace("\r", "").Split('\n'))
        {
            if (raw.Length == 0) { _texto.SelectionFont = Fonte("Segoe UI", 4F); _texto.AppendText("\n"); continue; }
            if (raw.StartsWith("## "))
                EscreverLinha(raw[3..], Fonte("Segoe UI Semibold", 11.5F), UiTheme.Accent, espacoAntes: 6);
            else if (raw.StartsWith("# "))
                EscreverLinha(raw[2..], Fonte("Segoe UI Semibold", 13F), UiTheme.HeaderAzul, espacoAntes: 8);
            else if (raw.StartsWith("- "))
                EscreverInline("•  " + raw[2..], Fonte("Segoe UI", 10F), UiTheme.Texto);
            else if (raw.StartsWith("! "))
                EscreverInline("  ⚠  " + raw[2..], Fonte("Segoe UI", 9.5F, FontStyle.Italic), UiTheme.Ambar);
            else if (raw.StartsWith("> "))
                EscreverInline("     " + raw[2..], Fonte("Consolas", 9.5F), UiTheme.TextoSec);
            else
                EscreverInline(raw, Fonte("Segoe UI", 10F), UiTheme.Texto);
        }
        // The text is appended at the end, so the caret is moved back to the start to show the top
        // of the article.
        _texto.SelectionStart = 0; _texto.ScrollToCaret();
    }

    private void EscreverLinha(string txt, Font f, Color cor, int espacoAntes)
    {
        // The spacer line uses a font of half espacoAntes points, so a title with 10 gets a 5pt
        // blank line before it.
        if (espacoAntes > 0) { _texto.SelectionFont = Fonte("Segoe UI", espacoAntes / 2F); _texto.AppendText("\n"); }
        _texto.SelectionFont = f; _texto.SelectionColor = cor;
        _texto.AppendText(txt + "\n");
    }

    // Suporta **negrito** inline; •/!/> são tratados por quem chama.
    private void EscreverInline(string txt, Font baseF, Color cor)
    {
        // The bold font stays alive with the runs written with it. The base font is reapplied
        // before the final newline so the caret no longer points at it.
        var bold = Fonte(baseF.Name, baseF.Size, baseF.Style | FontStyle.Bold);
        // Odd indices lie between markers, so "a **b** c" splits into "a ", "b", " c" and only "b"
        // is bold. With an unpaired marker, as in "a **b", everything after it is bold.
        var partes = txt.Split("**");
        for (int i = 0; i < partes.Length; i++)
        {
            _texto.SelectionFont = i % 2 == 1 ? bold : baseF;
            _texto.SelectionColor = cor;
            _texto.AppendText(partes[i]);
        }
        _texto.SelectionFont = baseF; _texto.AppendText("\n");
    }
}
