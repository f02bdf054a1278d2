<?xml version="1.0" encoding="utf-8"?>
<!-- Presenta un CFDI (o una constancia de retenciones) como HTML para el visor de la portada.
     Se lee por nombre local, así sirve para cualquier versión del esquema. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8"/>

  <xsl:template match="/">
    <div class="cfdi">
      <xsl:apply-templates select="*[local-name()='Comprobante' or local-name()='Retenciones']"/>
    </div>
  </xsl:template>

  <xsl:template match="*[local-name()='Comprobante' or local-name()='Retenciones']">
    <h3>
      <xsl:value-of select="local-name()"/>
      <xsl:text> </xsl:text><xsl:value-of select="@Serie"/><xsl:value-of select="@Folio"/>
      <xsl:text> · </xsl:text><xsl:value-of select="@Fecha | @FechaExp"/>
    </h3>
    <table>
      <tr><th>Emisor</th><td><xsl:value-of select="*[local-name()='Emisor']/@Rfc | *[local-name()='Emisor']/@RfcE"/></td>
        <td><xsl:value-of select="*[local-name()='Emisor']/@Nombre | *[local-name()='Emisor']/@NomDenRazSocE"/></td></tr>
      <tr><th>Receptor</th><td><xsl:value-of select="*[local-name()='Receptor']/@Rfc | *[local-name()='Receptor']//@RfcR"/></td>
        <td><xsl:value-of select="*[local-name()='Receptor']/@Nombre | *[local-name()='Receptor']//@NomDenRazSocR"/></td></tr>
      <tr><th>UUID</th><td colspan="2"><xsl:value-of select=".//*[local-name()='TimbreFiscalDigital']/@UUID"/></td></tr>
      <tr><th>Tipo / método / forma</th><td colspan="2">
        <xsl:value-of select="@TipoDeComprobante"/> / <xsl:value-of select="@MetodoPago"/> / <xsl:value-of select="@FormaPago"/></td></tr>
      <tr><th>Subtotal</th><td colspan="2"><xsl:value-of select="@SubTotal"/></td></tr>
      <tr><th>Impuestos trasladados</th><td colspan="2"><xsl:value-of select="*[local-name()='Impuestos']/@TotalImpuestosTrasladados"/></td></tr>
      <tr><th>Impuestos retenidos</th><td colspan="2"><xsl:value-of select="*[local-name()='Impuestos']/@TotalImpuestosRetenidos"/></td></tr>
      <tr><th>Total</th><td colspan="2"><b><xsl:value-of select="@Total | *[local-name()='Totales']/@MontoTotOperacion"/></b>
        <xsl:text> </xsl:text><xsl:value-of select="@Moneda"/></td></tr>
    </table>
    <xsl:if test="*[local-name()='Conceptos']">
      <table>
        <tr><th>Cantidad</th><th>Clave</th><th>Descripción</th><th>Valor unitario</th><th>Importe</th></tr>
        <xsl:for-each select="*[local-name()='Conceptos']/*[local-name()='Concepto']">
          <tr><td><xsl:value-of select="@Cantidad"/></td><td><xsl:value-of select="@ClaveProdServ"/></td>
            <td><xsl:value-of select="@Descripcion"/></td><td><xsl:value-of select="@ValorUnitario"/></td>
            <td><xsl:value-of select="@Importe"/></td></tr>
        </xsl:for-each>
      </table>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
