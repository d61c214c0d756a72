# Drives the service as ./start runs it (fresh SQLite file, copies of src/ with EnterpriseRequiresSSL under /ssl/ and with no
# SecurityToken under /notoken/) over SOAP.
import base64, gzip, os, re, shutil, signal, subprocess, time
import pytest, requests

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
BASE = 'http://localhost:8080/'
NS = 'http://telrino.com/ontime/webservices/'
TOKEN = re.search(r'<SecurityToken>(.*)</', open(os.path.join(ROOT, 'src', 'OnTime.config')).read())[1]
PRIVATE = '00000000-0000-0000-0000-000000000000'
TXN = '<transactionID>%s</transactionID>'


@pytest.fixture(scope='module')
def log(tmp_path_factory):
    tmp = tmp_path_factory.mktemp('run')
    for app, old, new in (('ssl', '>false<', '>true<'), ('notoken', TOKEN, '')):
        shutil.copytree(os.path.join(ROOT, 'src'), tmp / app)
        config = tmp / app / 'OnTime.config'
        config.write_text(config.read_text().replace(old, new))
    env = dict(os.environ, PYTHONUNBUFFERED='1', ONTIME_APPS='/:%s/src,/ssl/:%s/ssl,/notoken/:%s/notoken' % (ROOT, tmp, tmp))
    out = tmp / 'start.log'
    proc = subprocess.Popen([os.path.join(ROOT, 'start')], cwd=tmp, env=env, stdout=open(out, 'w'),
                            stderr=subprocess.STDOUT, start_new_session=True)
    try:
        for _ in range(120):
            try:
                if requests.get(BASE + 'Default.aspx').status_code == 200:
                    break
            except requests.ConnectionError:
                pass
            time.sleep(0.5)
        yield out
    finally:
        os.killpg(proc.pid, signal.SIGTERM)
        proc.wait()


def call(method, inner='', token=TOKEN, private=PRIVATE, path=''):
    xml = ('<?xml version="1.0"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/" '
           'xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">'
           '<soap:Body><%s xmlns="%s"><publicToken>%s</publicToken><privateToken>%s</privateToken>%s</%s></soap:Body>'
           '</soap:Envelope>' % (method, NS, token, private, inner, method))
    return requests.post(BASE + path + 'OnTimeRemote.asmx', data=xml, timeout=60, headers={
        'Content-Type': 'text/xml; charset=utf-8', 'SOAPAction': '"%s%s"' % (NS, method)}).text


def result(method, inner=''):
    text = call(method, inner)
    assert 'soap:Fault' not in text, text
    m = re.search(r'<%sResult[^>]*>(.*?)</' % method, text, re.S)
    return m and m[1]


def prm(name, sqltype, value=None, xsd='int', direction='Input'):
    v = '' if value is None else '<Value xsi:type="xsd:%s">%s</Value>' % (xsd, value)
    return ('<SqlParameter><ParameterName>%s</ParameterName><SqlDbType>%s</SqlDbType><Direction>%s</Direction>'
            '<Size>100</Size>%s</SqlParameter>' % (name, sqltype, direction, v))


def sql(text, *params, kind='Text'):
    params = '<commandParameters>%s</commandParameters>' % ''.join(params) if params else ''
    return '<commandType>%s</commandType><commandText>%s</commandText>%s' % (kind, text, params)


@pytest.fixture(scope='module')
def table(log):
    assert result('ExecuteNonQuery', sql('CREATE TABLE t (id INTEGER, name TEXT, score REAL, data BLOB)')) == '-1'
    insert = 'INSERT INTO t VALUES (@id, @name, @score, @data)'
    assert result('ExecuteNonQuery', sql(insert, prm('@id', 'Int', 1), prm('@name', 'NVarChar', 'Ann', 'string'),
                                         prm('@score', 'Float', 2.5, 'double'),
                                         prm('@data', 'VarBinary', 'AQID', 'base64Binary'))) == '1'
    assert result('ExecuteNonQuery', sql(insert, prm('@id', 'Int', 2), prm('@name', 'NVarChar'),
                                         prm('@score', 'Float'), prm('@data', 'VarBinary'))) == '1'


def test_landing_page(log):
    page = requests.get(BASE + 'Default.aspx')
    assert page.status_code == 200 and 'id="form1"' in page.text


def test_security_violation_runs_nothing(table):
    for token, private, path in ((PRIVATE, PRIVATE, ''), (TOKEN, TOKEN, ''), (PRIVATE, PRIVATE, 'notoken/')):
        text = call('ExecuteNonQuery', sql('DELETE FROM t'), token, private, path)
        assert 'soap:Fault' in text and 'Security violation' in text
    assert result('ExecuteScalar', sql('SELECT COUNT(*) FROM t')) == '2'


def test_dataset_holds_the_rows(table):
    xml = gzip.decompress(base64.b64decode(result('ExecuteDataSet', sql('SELECT * FROM t ORDER BY id')))).decode()
    assert '<xs:schema' in xml
    assert re.search(r'<Table>\s*<id>1</id>\s*<name>Ann</name>\s*<score>2.5</score>\s*<data>AQID</data>', xml)
    assert re.search(r'<Table>\s*<id>2</id>\s*</Table>', xml)


def test_output_parameters_come_back(table):
    text = call('ExecuteNonQuery', sql('SELECT @n = COUNT(*), @s = @s || MAX(name) FROM t WHERE id > @min',
                                       prm('@n', 'Int', direction='Output'), prm('@min', 'Int', 0),
                                       prm('@s', 'NVarChar', 'Hi ', 'string', 'InputOutput')))
    assert re.search(r'<ParameterName>@n</ParameterName>.*?<Value xsi:type="xsd:int">2</Value>', text)
    assert re.search(r'<ParameterName>@s</ParameterName>.*?<Value xsi:type="xsd:string">Hi Ann</Value>', text)


def test_scalar_and_null(table):
    assert result('ExecuteScalar', sql('SELECT name FROM t WHERE id = 1')) == 'Ann'
    assert result('ExecuteScalar', sql('SELECT name FROM t WHERE id = 2')) is None


def test_sql_errors_are_faults_and_service_goes_on(log):
    for command, message in ((sql('SELEC 1'), 'syntax error'),
                             (sql('nosuch', kind='StoredProcedure'), "Could not find stored procedure 'nosuch'")):
        text = call('ExecuteScalar', command)
        assert 'soap:Fault' in text and message in text
    assert result('ExecuteScalar', sql('SELECT 7')) == '7'


@pytest.mark.parametrize('end, kept', [('ExecuteRollbackTransaction', '0'), ('ExecuteCommitTransaction', '1')])
def test_transactions(log, end, kept):
    txn = TXN % ('%08d-0000-0000-0000-000000000000' % len(end))
    result('ExecuteNonQuery', sql('CREATE TABLE IF NOT EXISTS %s (id INTEGER)' % end))
    assert result('ExecuteBeginTransaction', txn) == 'true'
    assert result('ExecuteNonQueryTxn', txn + sql('INSERT INTO %s VALUES (5)' % end)) == '1'
    assert result('ExecuteScalarTxn', txn + sql('SELECT COUNT(*) FROM %s' % end)) == '1'
    assert b'<id>5</id>' in gzip.decompress(base64.b64decode(result('ExecuteDataSetTxn', txn + sql('SELECT id FROM ' + end))))
    assert result(end, txn) == 'true'
    assert result('ExecuteScalar', sql('SELECT COUNT(*) FROM ' + end)) == kept
    assert result(end, txn) == 'false'
    assert 'transactionID' in call('ExecuteScalarTxn', txn + sql('SELECT 1'))


def test_send_mail(log):
    def mail(to, subject, queue):
        message = '<message><From>a@example.org</From><To>%s</To><Subject>%s</Subject><Body>Hello</Body></message>'
        return result('SendMail', message % (to, subject) + '<useQueue>%s</useQueue>' % queue)
    assert mail('b@example.org', 'Direct', 'false') == 'true'
    assert mail('b@example.org', 'Queued', 'true') == 'true'
    assert mail('not an address', 'Broken', 'false') == 'false'
    for _ in range(20):
        if 'Subject: Queued' in log.read_text():
            break
        time.sleep(0.5)
    assert 'Subject: Direct' in log.read_text() and 'Subject: Queued' in log.read_text()


def test_ssl_rule_ends_plain_http(log):
    assert call('ExecuteScalar', sql('SELECT 1'), path='ssl/') == ''
