<?xml version="1.0" encoding="UTF-8"?>
<!-- A stand-in for the published FA (2) invoice stylesheet, which can't be fetched here: renders the
	invoice number and date, seller and buyer, the lines and the gross total as an HTML page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:f="http://crd.gov.pl/wzor/2023/06/29/12648/" exclude-result-prefixes="f">
	<xsl:output method="html" encoding="UTF-8"/>
	<xsl:template match="/f:Faktura">
		<html>
			<body>
				<h1>Faktura <xsl:value-of select="f:Fa/f:P_2"/></h1>
				<p>Data wystawienia: <xsl:value-of select="f:Fa/f:P_1"/></p>
				<p>Sprzedawca: <xsl:apply-templates select="f:Podmiot1/f:DaneIdentyfikacyjne"/></p>
				<p>Nabywca: <xsl:apply-templates select="f:Podmiot2/f:DaneIdentyfikacyjne"/></p>
				<table>
					<tr><th>Nazwa</th><th>Ilość</th><th>Cena netto</th><th>Wartość netto</th></tr>
					<xsl:for-each select="f:Fa/f:FaWiersz">
						<tr><td><xsl:value-of select="f:P_7"/></td><td><xsl:value-of select="f:P_8B"/></td><td><xsl:value-of select="f:P_9A"/></td><td><xsl:value-of select="f:P_11"/></td></tr>
					</xsl:for-each>
				</table>
				<p>Razem brutto: <xsl:value-of select="concat(f:Fa/f:P_15, ' ', f:Fa/f:KodWaluty)"/></p>
			</body>
		</html>
	</xsl:template>
	<xsl:template match="f:DaneIdentyfikacyjne">
		<xsl:value-of select="f:Nazwa"/>, NIP <xsl:value-of select="f:NIP"/>
	</xsl:template>
</xsl:stylesheet>
