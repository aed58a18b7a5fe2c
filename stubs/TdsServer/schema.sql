-- Stand-in for the POS SQL Server database, for this program's tests and runs: the tables and
-- columns that IntegracaoPedidos' statements name, in SQLite. TdsServer runs this file when it
-- creates a new database file. Column types are plain SQLite affinities.

CREATE TABLE Clientes (
    [Código Cliente] INTEGER,
    [Nome Cliente] TEXT,
    [Operador] TEXT,
    [Endereço] TEXT,
    [Bairro] TEXT,
    [Cidade] TEXT,
    [Estado] TEXT,
    [CEP] TEXT,
    [DDD] TEXT,
    [Telefone] TEXT,
    [Cheque Sem Fundo] INTEGER,
    [Mala Direta] INTEGER,
    [Fidelidade] INTEGER,
    [Homem] INTEGER,
    [Não aceitar Pendura] INTEGER,
    [Taxa Entrega] REAL,
    [Desconto] REAL,
    [Limite] REAL,
    [Loja] INTEGER,
    [GUID] TEXT,
    [Deletado] INTEGER,
    [Cliente Especial] INTEGER,
    [Atualizado] INTEGER,
    [Novo] INTEGER,
    [Numero] INTEGER,
    [Complemento] TEXT,
    [Contato_Comercial] INTEGER,
    [Tipo_Pessoa] INTEGER,
    [FidelidadeWeb] INTEGER,
    [SolicitarCPFNota] INTEGER,
    [CpfNoCupomFiscalFidelidade] INTEGER,
    [IndicadorIE] INTEGER,
    [Local] INTEGER,
    [DataCriacao] TEXT,
    [OperadorCriacao] TEXT,
    [TaxaEntregaSelecao] INTEGER,
    [IdEmpresa] INTEGER,
    [IdOrigemEmpresa] INTEGER,
    [IBGE Municipio] INTEGER,
    [IBGE UF] INTEGER
);

CREATE TABLE PedidosDelivery (
    [CodigoLoja] INTEGER,
    [Status] INTEGER,
    [NumeroPedido] INTEGER,
    [DataPedido] TEXT
);

CREATE TABLE [Entrega Pagamento] (
    [Codigo] INTEGER,
    [Forma de Pagamento] TEXT,
    [Nº Pedido] INTEGER,
    [Valor] REAL,
    [SinalCaixaFechado] INTEGER,
    [Atendente] TEXT,
    [EncontrouVinculo] INTEGER,
    [NumeroTerminal] INTEGER,
    [DataCaixa] TEXT,
    [Data] TEXT,
    [Sinal] INTEGER,
    [GravadoCaixa] INTEGER
);

CREATE TABLE [Contas Fechadas] (
    [Nº Cupom] INTEGER,
    [Mesa] REAL,
    [Data/Hora Fechamento] TEXT,
    [Operador] TEXT,
    [Período] INTEGER,
    [Nº Pessoas] INTEGER,
    [Valor Desconto] REAL,
    [Sem Serviço] INTEGER,
    [Imprimir] INTEGER,
    [Operador Desconto] TEXT,
    [Motivo Desconto] TEXT,
    [Código Cliente] INTEGER,
    [Loja Cliente] INTEGER,
    [Validador Desconto] TEXT,
    [TaxaEntrega] REAL,
    [ObjectID] TEXT,
    [ValorDescontoCombo] REAL,
    [ValorDescontoFidelidade] REAL,
    [ChaveVenda] TEXT
);

-- The columns of both inserts: delivery rows (GerarComandProd) and open-table rows
-- (InsertProdutoMesa, which adds Garçom and CodProdutoPai).
CREATE TABLE Movimentação (
    [Mesa] REAL,
    [Código Produto] REAL,
    [Nome Produto] TEXT,
    [Telefone] TEXT,
    [Nome Cliente] TEXT,
    [Código Cliente] INTEGER,
    [Nº Cupom Entrega] INTEGER,
    [Encerrado] INTEGER,
    [Horario Previsto] TEXT,
    [Data Entrega] TEXT,
    [Quantidade] REAL,
    [Preço] REAL,
    [Entrega Assinada] REAL,
    [Entrega Cartao] REAL,
    [Entrega Cheque] REAL,
    [Entrega Contra Vale] REAL,
    [Entrega Cortesia] REAL,
    [Entrega Dinheiro] REAL,
    [Entrega Ticket] REAL,
    [Entrega Troco Dinheiro] REAL,
    [Entrega Troco Ticket] REAL,
    [EntregaBoleto] REAL,
    [Situação] TEXT,
    [StatusPedido] INTEGER,
    [Local Impressão] TEXT,
    [Contador Inteiros] INTEGER,
    [Cobrar Serviço] INTEGER,
    [Cobrar Consumação] INTEGER,
    [Taxa Entrega] REAL,
    [Loja Cliente] INTEGER,
    [ImprimirItem] INTEGER,
    [SubTotalItem] REAL,
    [Operador] TEXT,
    [Observação] TEXT,
    [Período] TEXT,
    [Hora] TEXT,
    [Observação Entrega] TEXT,
    [Forma Pagamento] TEXT,
    [Terminal] INTEGER,
    [Setor] TEXT,
    [Promotor] INTEGER,
    [Serie Fiscal] TEXT,
    [Controle] REAL,
    [tablita] REAL,
    [Mesa Original] REAL,
    [Numero Sequencia] INTEGER,
    [Numero Sequencia Original] INTEGER,
    [Data Movimento ECF] TEXT,
    [Mesa Antes Tranferencia] REAL,
    [Preço Original] REAL,
    [Quantidade Original] REAL,
    [Código Adicional] REAL,
    [Adicional Minimo] INTEGER,
    [cpfSocioTorcedor] TEXT,
    [descontoSocioTorcedor] REAL,
    [eIngresso] INTEGER,
    [cpfCnpj] TEXT,
    [nomeCliente] TEXT,
    [GuidNfe] TEXT,
    [GuidAdicional] TEXT,
    [CooConferenciaConta] REAL,
    [NumeroSerieECFConferenciaConta] TEXT,
    [Formulario] TEXT,
    [GuidVenda] TEXT,
    [AcrescimoFracionado] REAL,
    [TaxaServicoItem] REAL,
    [PrecoPromocional] REAL,
    [ContadorUnicoLoja] INTEGER,
    [PrecoVendaUtilizado] INTEGER,
    [PesoAgendado] REAL,
    [TransferidoParaCartao] INTEGER,
    [TaraBandeja] REAL,
    [CodigoKit] REAL,
    [ProdutoKit] INTEGER,
    [GuidKit] TEXT,
    [VendidoEmConvenio] INTEGER,
    [IndentificadoPelaDigital] INTEGER,
    [ImprimirImagemProducao] INTEGER,
    [NumeroPedidoAgendamento] INTEGER,
    [CodigoExternoPedidoReduzido] TEXT,
    [IdClientePedidoIntegracao] TEXT,
    [IdConfiguracaoIntegracaoiFood] INTEGER,
    [Retirada Balcão] INTEGER,
    [Garçom] REAL,
    [CodProdutoPai] INTEGER
);

-- Cities are looked up upper-cased and without accents, states by their abbreviation.
CREATE TABLE [IBGE Municipio] (
    [Codigo IBGE] INTEGER,
    [Municipio] TEXT
);

CREATE TABLE [IBGE UF] (
    [Codigo IBGE] INTEGER,
    [Sigla UF] TEXT
);

INSERT INTO [IBGE Municipio] ([Codigo IBGE], [Municipio]) VALUES
    (3550308, 'SAO PAULO'),
    (3509502, 'CAMPINAS'),
    (3304557, 'RIO DE JANEIRO'),
    (3106200, 'BELO HORIZONTE');

INSERT INTO [IBGE UF] ([Codigo IBGE], [Sigla UF]) VALUES
    (35, 'SP'),
    (33, 'RJ'),
    (31, 'MG');
