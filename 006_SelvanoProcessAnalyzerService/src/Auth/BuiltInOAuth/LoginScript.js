// The built-in OAuth sign-in page's script: posts the form and follows the redirect the service answers with.
(function () {
  var form = document.getElementById('loginForm');
  var ssoButton = document.getElementById('ssoButton');

  if (form.dataset.showSso === 'true') {
    // The same authorization request, forwarded to the external identity provider.
    ssoButton.hidden = false;
    ssoButton.addEventListener('click', function () {
      var query = new URLSearchParams(new FormData(form));
      query.delete('username');
      query.delete('password');
      query.set('force_sso', 'true');
      window.location.href = 'authorize?' + query.toString();
    });
  }

  form.addEventListener('submit', function (event) {
    event.preventDefault();
    fetch(form.action, {
      method: 'POST',
      headers: { 'X-Requested-With': 'XMLHttpRequest', 'Accept': 'application/json' },
      body: new URLSearchParams(new FormData(form))
    }).then(function (response) {
      return response.json().then(function (body) {
        if (response.ok && body.redirectUri) {
          window.location.href = body.redirectUri;
          return;
        }
        var error = document.getElementById('errorMessage');
        if (!error) {
          error = document.createElement('div');
          error.className = 'error';
          error.id = 'errorMessage';
          form.parentNode.insertBefore(error, form);
        }
        error.textContent = body.error_description || body.message || body.error || 'Sign-in failed.';
      });
    });
  });
})();
