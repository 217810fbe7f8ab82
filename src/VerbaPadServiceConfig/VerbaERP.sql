-- Verb@ ERP database: the tables, columns and stored procedures that MainMod uses.
CREATE TABLE ParamGeral (
    AnoCalculo varchar(4) NULL,
    DataEmAberto varchar(10) NULL,
    FormulaPrecoMedioCusto int NULL,
    PaisEmpresa varchar(2) NULL,
    FS_AplicaLimites int NULL,
    Retalhista int NULL,
    FS_LimiteBens money NULL,
    FS_LimiteBensServicos money NULL
);

CREATE TABLE ParamGeralDiv (
    DocNaoPermiteValNeg int NULL,
    NaoAlteraNumerador int NULL
);

CREATE TABLE UtilConfGeral (
    Utilizador varchar(2) NOT NULL PRIMARY KEY,
    VendDef varchar(1) NULL,
    VendedorUtil varchar(10) NULL,
    Precario varchar(1) NULL,
    PVP int NULL,
    Descontos varchar(1) NULL,
    Desconto1 varchar(1) NULL,
    Desconto2 varchar(1) NULL,
    Desconto3 varchar(1) NULL,
    DescFPro int NULL
);

CREATE TABLE Clientes (
    Codigo varchar(10) NOT NULL PRIMARY KEY,
    Descricao varchar(100) NULL,
    Vendedor varchar(10) NULL,
    PrecoStock int NULL,
    TaxaAgravamento money NULL,
    Desconto1 money NULL,
    Desconto2 money NULL,
    Desconto3 money NULL,
    DescontoTabelado varchar(4) NULL,
    Diversos int NULL,
    SujeitoPassivo int NULL,
    DecValor int NULL, ArreValor int NULL,
    DecDesc int NULL, ArreDesc int NULL,
    DecIva int NULL, ArreIva int NULL,
    DecMerLin int NULL, ArreMerLin int NULL,
    DecDescLin int NULL, ArreDescLin int NULL,
    DecIvaLin int NULL, ArreIvaLin int NULL,
    DecMerGeral int NULL, ArreMerGeral int NULL,
    DecDescGeral int NULL, ArreDescGeral int NULL,
    DecIvaGeral int NULL, ArreIvaGeral int NULL,
    DecTotalGeral int NULL, ArreTotalGeral int NULL
);

CREATE TABLE ClientesTabIva (
    Cliente varchar(10) NOT NULL,
    TabIva varchar(2) NOT NULL,
    TabIvaEquivalente varchar(2) NOT NULL,
    PRIMARY KEY (Cliente, TabIva)
);

CREATE TABLE Fornece (
    Codigo varchar(10) NOT NULL PRIMARY KEY,
    Desconto1 money NULL,
    Desconto2 money NULL,
    Desconto3 money NULL,
    DecValor int NULL, ArreValor int NULL,
    DecDesc int NULL, ArreDesc int NULL,
    DecIva int NULL, ArreIva int NULL,
    DecMerLin int NULL, ArreMerLin int NULL,
    DecDescLin int NULL, ArreDescLin int NULL,
    DecIvaLin int NULL, ArreIvaLin int NULL,
    DecMerGeral int NULL, ArreMerGeral int NULL,
    DecDescGeral int NULL, ArreDescGeral int NULL,
    DecIvaGeral int NULL, ArreIvaGeral int NULL,
    DecTotalGeral int NULL, ArreTotalGeral int NULL
);

CREATE TABLE Produtos (
    Codigo varchar(15) NOT NULL PRIMARY KEY,
    VendedorHabitual varchar(10) NULL,
    UltPrecoCompra money NULL,
    PrecoVenda1 money NULL,
    PrecoVenda2 money NULL,
    PrecoVenda3 money NULL,
    PrecoVenda4 money NULL,
    DescontoVenda1 money NULL,
    DescontoVenda2 money NULL,
    DescontoVenda3 money NULL,
    DescontoCompra1 money NULL,
    DescontoCompra2 money NULL,
    DescontoCompra3 money NULL,
    DescontoTabelado varchar(4) NULL
);

CREATE TABLE ProdutosDia (
    Produto varchar(15) NOT NULL,
    Data varchar(10) NOT NULL,
    Preco money NULL,
    PRIMARY KEY (Produto, Data)
);

CREATE TABLE TabIva (
    Codigo varchar(2) NOT NULL PRIMARY KEY,
    Taxa money NULL,
    Incluido int NULL,
    IvaServicos int NULL
);

CREATE TABLE TabDescontos (
    NumRegisto int IDENTITY(1,1) PRIMARY KEY,
    Cliente varchar(10) NULL,
    Produto varchar(15) NULL,
    Tipo varchar(5) NULL,
    DataInicial varchar(10) NULL,
    DataFinal varchar(10) NULL,
    HoraIni varchar(5) NULL,
    HoraFim varchar(5) NULL,
    ControloQuant money NULL,
    PrecoDesc varchar(1) NULL,
    PrecoDigit money NULL,
    PrecoPro varchar(1) NULL,
    Desc1Digit money NULL,
    Desc2Digit money NULL,
    Desc3Digit money NULL,
    DescCli varchar(1) NULL,
    DescPro varchar(1) NULL,
    Modelo varchar(10) NULL,
    DescontoValor int NULL
);

CREATE TABLE TabDescontosTabelados (
    Codigo varchar(4) NOT NULL PRIMARY KEY,
    Desconto1 money NULL,
    Desconto2 money NULL,
    Desconto3 money NULL
);

CREATE TABLE TabTipoMov (
    Codigo varchar(3) NOT NULL PRIMARY KEY,
    Modulo varchar(2) NULL,
    TipoMovClassifica varchar(2) NULL,
    UltNumero varchar(8) NULL,
    IncrementaMes int NULL,
    ControloHash int NULL,
    CopiaDocumentoOriginal int NULL,
    CopiaDocumentoOriginal_Manual int NULL,
    CopiaDocumentoOriginal_Integrado int NULL
);

CREATE TABLE MovCliente (
    Tipo varchar(3) NOT NULL,
    Numero varchar(8) NOT NULL,
    Ano varchar(4) NOT NULL,
    Data varchar(10) NULL,
    Estado varchar(1) NULL,
    Codigo varchar(10) NULL,
    Descricao varchar(100) NULL,
    Contribuinte varchar(20) NULL,
    Morada varchar(100) NULL,
    Local varchar(50) NULL,
    CodPostal varchar(20) NULL,
    Pais varchar(2) NULL,
    Afecta varchar(2) NULL,
    Modulo varchar(2) NULL,
    Utilizador varchar(2) NULL,
    Matricula varchar(20) NULL,
    Carga varchar(100) NULL,
    Descarga varchar(100) NULL,
    NotaCertificacao varchar(255) NULL,
    VersaoApp varchar(12) NULL,
    TabIva1 varchar(2) NULL, TabIva2 varchar(2) NULL, TabIva3 varchar(2) NULL, TabIva4 varchar(2) NULL,
    TaxIva1 money NULL, TaxIva2 money NULL, TaxIva3 money NULL, TaxIva4 money NULL,
    Valor1 money NULL, Valor2 money NULL, Valor3 money NULL, Valor4 money NULL,
    Desconto1 money NULL, Desconto2 money NULL, Desconto3 money NULL, Desconto4 money NULL,
    ValIva1 money NULL, ValIva2 money NULL, ValIva3 money NULL, ValIva4 money NULL,
    TabIva1MotivoIse varchar(3) NULL, TabIva2MotivoIse varchar(3) NULL, TabIva3MotivoIse varchar(3) NULL, TabIva4MotivoIse varchar(3) NULL,
    Portes money NULL,
    IncidIRS money NULL,
    ValorIRS money NULL,
    DescFinPer money NULL,
    DescFinVal money NULL,
    DescontoPP money NULL,
    DescontoFinanceiroPerc money NULL,
    DescontoFinanceiro money NULL,
    Valor money NULL,
    Iva money NULL,
    Desconto money NULL,
    TotalDoc money NULL,
    CondPag varchar(10) NULL,
    DataVenc varchar(10) NULL,
    PagaComo varchar(10) NULL,
    Observa varchar(255) NULL,
    Cambio varchar(3) NULL,
    ValCambio money NULL,
    DataSys varchar(19) NULL,
    AtDocCodeID varchar(100) NULL,
    TipoRetencao varchar(3) NULL,
    MotivoRetencao varchar(100) NULL,
    IvaCaixa_DataVenc varchar(10) NULL,
    Hash varchar(255) NULL,
    Hash_Jalridor text NULL,
    PRIMARY KEY (Tipo, Numero, Ano)
);

CREATE TABLE MovFornece (
    Tipo varchar(3) NOT NULL,
    Numero varchar(8) NOT NULL,
    Ano varchar(4) NOT NULL,
    Data varchar(10) NULL,
    Hash varchar(255) NULL,
    PRIMARY KEY (Tipo, Numero, Ano)
);

CREATE TABLE MovProduto (
    NumRegisto int IDENTITY(1,1) PRIMARY KEY,
    CliFor varchar(1) NULL,
    Tipo varchar(3) NULL,
    Numero varchar(8) NULL,
    Ano varchar(4) NULL,
    Data varchar(10) NULL,
    Terceiro varchar(10) NULL,
    Utilizador varchar(2) NULL,
    Fechado varchar(1) NULL,
    SelecFecha int NULL,
    AfectaStk varchar(2) NULL,
    Localizacao varchar(5) NULL,
    Codigo varchar(15) NULL,
    Descricao varchar(100) NULL,
    Unidade varchar(5) NULL,
    QuantNormal money NULL,
    Preco money NULL,
    PrecoAplicado money NULL,
    ValorIliq money NULL,
    DescontoPer1 money NULL, DescontoPer2 money NULL, DescontoPer3 money NULL, DescontoPerGeral money NULL,
    ValDesconto1 money NULL, ValDesconto2 money NULL, ValDesconto3 money NULL, ValDescontoGeral money NULL,
    TotalDesconto money NULL,
    ValDespesa money NULL,
    CalculoFacturaDesconto money NULL,
    IvaTabela varchar(2) NULL,
    IvaTaxa money NULL,
    ValorIva money NULL,
    ValorIRS money NULL,
    TaxaIRS money NULL,
    DataDisposicao varchar(10) NULL,
    ObsLinha varchar(255) NULL,
    DataSys varchar(19) NULL,
    Identifica varchar(50) NULL,
    IDLinhaEnc varchar(50) NULL,
    ChaveDevolucao varchar(50) NULL,
    TipoGuia varchar(3) NULL,
    NumGuia varchar(8) NULL,
    DataGuia varchar(10) NULL,
    NumOrdemGuias varchar(50) NULL,
    IdentificaRelacionado varchar(50) NULL,
    GuiaRef varchar(50) NULL
);

CREATE TABLE DadosTransporte (
    Tipo varchar(3) NOT NULL,
    Numero varchar(8) NOT NULL,
    Ano varchar(4) NOT NULL,
    Data_Inicio varchar(10) NULL,
    Hora_Inicio varchar(8) NULL,
    Data_Fim varchar(10) NULL,
    Hora_Fim varchar(8) NULL,
    Data_Recepcao varchar(10) NULL,
    Data_Entrega varchar(10) NULL,
    Carga_EntregaID varchar(50) NULL,
    Carga_ArmazemDescricao varchar(100) NULL,
    Carga_Localizacao varchar(100) NULL,
    Carga_CodPostal varchar(20) NULL,
    Carga_Rua varchar(100) NULL,
    Carga_Policia varchar(20) NULL,
    Carga_Morada varchar(100) NULL,
    Carga_Localidade varchar(50) NULL,
    Carga_Distrito varchar(50) NULL,
    Carga_Pais varchar(2) NULL,
    Descarga_EntregaID varchar(50) NULL,
    Descarga_ArmazemDescricao varchar(100) NULL,
    Descarga_Localizacao varchar(100) NULL,
    Descarga_CodPostal varchar(20) NULL,
    Descarga_Rua varchar(100) NULL,
    Descarga_Policia varchar(20) NULL,
    Descarga_Morada varchar(100) NULL,
    Descarga_Localidade varchar(50) NULL,
    Descarga_Distrito varchar(50) NULL,
    Descarga_Pais varchar(2) NULL,
    PRIMARY KEY (Tipo, Numero, Ano)
);
GO

-- The product's stock: entries (E+) and returns of sales (S-) add, exits (S+) and returns of purchases (E-) take away.
CREATE PROCEDURE SaldoProduto_Pro
    @Produto varchar(15),
    @Existencia money OUTPUT
AS
SELECT @Existencia = IsNull(Sum(CASE WHEN AfectaStk IN ('E+', 'S-') THEN QuantNormal WHEN AfectaStk IN ('E-', 'S+') THEN -QuantNormal ELSE 0 END), 0)
FROM MovProduto WHERE Codigo = @Produto
GO

-- The same for one location only.
CREATE PROCEDURE SaldoProduto_ProLoc
    @Produto varchar(15),
    @Localizacao varchar(5),
    @Existencia money OUTPUT
AS
SELECT @Existencia = IsNull(Sum(CASE WHEN AfectaStk IN ('E+', 'S-') THEN QuantNormal WHEN AfectaStk IN ('E-', 'S+') THEN -QuantNormal ELSE 0 END), 0)
FROM MovProduto WHERE Codigo = @Produto AND Localizacao = @Localizacao
GO
